/*
 * Request arguments for a data-list query; GetDataListByMap sets result before calling the
 * mapping's AfterExec.
 */
using System.Web;
using System.Data;

namespace ajaxLib
{
    public class DataListRequestArgs : RequestArgsBase
    {
        public DataListRequestArgs(HttpContext context, IDbConnection cn)
            : base(context, cn)
        {
        }

        public DataList result { get; set; }
    }
}
