using System.Collections.Generic;

namespace ajaxLib
{
    /// <summary>
    /// One option of a drop-down list, serialized as {"id":..., "text":...}.
    /// </summary>
    public class DropDownListItem
    {
        public DropDownListItem()
        {
            
        }

        public string id { get; set; }
        public string text { get; set; }
    }

    /// <summary>
    /// Configures one drop-down list code; sql is run as a stored procedure name, not as free SQL
    /// text.
    /// </summary>
    public class DropDownListMapping : MappingBase
    {
        public DropDownListMapping()
        {
            code = string.Empty;
            sql = string.Empty;
            stored_proc_param = new List<StoredProcParam>();
        }

        /// <summary>
        /// the sql statement of query.
        /// </summary>
        public string sql { get; set; }

        /// <summary>
        /// When true, rows are cached for default_cache_data_expiry_minute minutes under the key
        /// "cbo_" plus the code.
        /// </summary>
        public bool cache_data { get; set; }

        /// <summary>
        /// debug only, set this to support query without connection given.
        /// </summary>
        public List<DropDownListItem> data_list { get; set; }

        /// <summary>
        /// store the map to the QueryParameter class
        /// </summary>
        /// <remarks></remarks>
        public List<StoredProcParam> stored_proc_param { get; private set; }
    }
}
