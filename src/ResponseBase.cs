using System;
using Newtonsoft.Json;

namespace ajaxLib
{
    public class ResponseBase
    {
        /// <summary>
        /// result of the query
        /// </summary>
        public string result { get; set; }

        /// <summary>
        /// dictionary values. this can also be a whole row or field values
        /// </summary>
        public Object data { get; set; }

        /// <summary>
        /// any additional message to display
        /// </summary>
        public string msg { get; set; }

        /// <summary>
        /// any additional data to return. normally used to return json array objects
        /// </summary>
        public Object list { get; set; }

        /// <summary>
        /// Will not reference this property when html-encoding the json_response
        /// </summary>
        [JsonIgnore]
        public bool ignore_ok_msg { get; set; }
    }

    public class StoredProcParam
    {
        public string query_param_name { get; set; }
        public string stored_proc_param_name { get; set; }
        public Type data_type { get; set; }
        public Object DefaultValue { get; set; }
    }
}
