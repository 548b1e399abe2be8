using System;
using System.Collections.Generic;

namespace ajaxLib
{
    /// <summary>
    /// Configures one data table code; sql names the stored procedure.
    /// </summary>
    public class DataListMapping : MappingBase
    {
        public DataListMapping()
        {
            column_header = new List<ColumnHeader>();
            stored_proc_param = new List<StoredProcParam>();
            // Footer shown by default; allow_sort defaults to false.
            show_footer = true;
        }
        /// <summary>
        /// give an id to the data list table.
        /// </summary>
        public string table_id { get; set; }

        /// <summary>
        /// if this value is set to false, then any sort request will be ignored.
        /// </summary>
        public bool allow_sort { get; set; } 
        public bool show_footer { get; set; }

        /// <summary>
        /// the stored procedure to get the data list.
        /// </summary>
        public string sql { get; set; }
        /// <summary>
        /// the list of the column headers.
        /// </summary>
        public List<ColumnHeader> column_header { get; private set; }

        /// <summary>
        /// the detail of the row of the record set. this data class is what should be
        /// returned to the table listing.
        /// </summary>
        public Type data_class_type { get; set; }

        /// <summary>
        /// store the map to the QueryParameter class
        /// </summary>
        /// <remarks></remarks>
        public List<StoredProcParam> stored_proc_param { get; private set; }
    }
}
