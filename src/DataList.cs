/*
 * Holds one page of query results for a table along with its column formats, sort settings and
 * paging numbers, and serializes itself to JSON with Json.NET.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace ajaxLib
{
    public class DataList
    {
        public int pg_count
        {
            get
            {
                // A page size of zero or less yields zero pages instead of dividing by zero.
                if (pg_size <= 0)
                {
                    return 0;
                }
                // Rounds up: 45 records at 20 per page give 2 full pages plus a remainder of 5, so
                // 3 pages.
                int n = rec_count / pg_size;
                int r = rec_count % pg_size;
                if (r > 0)
                {
                    n++;
                }
                return n;
            }
        }
        public string Serialize(bool exclude_null = false)
        {
            string js;

            if (exclude_null)
            {
                // Ignoring default values drops nulls and also false, 0 and similar values,
                // including a pg_count of 0.
                js = JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.None, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore
                });
            }
            else
            {
                js = JsonConvert.SerializeObject(this);
            }
            return js;
        }

        public string table_id { get; set; }
        public List<ColumnHeader> format { get; set; }
        public bool allow_sort { get; set; }
        public string sort_fld { get; set; }
        public bool is_asc { get; set; }
        /// <summary>
        /// store the result of a query, in object collection form
        /// </summary>
        public object list { get; set; }
        public int rec_count { get; set; }
        public int pg_size { get; set; }
        public int current_pg_idx { get; set; }
        /// <summary>
        /// determine whether we should display the footer
        /// </summary>
        public bool show_footer { get; set; }
    }
}
