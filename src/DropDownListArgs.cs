/*
 * Request arguments for a drop-down query, holding the built item list and a cache key of "cbo_"
 * plus the request code.
 */
using System.Collections.Generic;
using System.Web;
using System.Data;
using Newtonsoft.Json.Linq;

namespace ajaxLib
{
    public class DropDownListArgs : RequestArgsBase
    {
        public DropDownListArgs(HttpContext context, IDbConnection cn)
            : base(context, cn)
        {
        }

        public List<DropDownListItem> result { get; set; }

        public override string GetCacheKey()
        {
            return "cbo_" + code;
        }

    }
}
