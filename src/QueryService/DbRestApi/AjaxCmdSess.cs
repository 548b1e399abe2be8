/*
 * Holds a group code, session name and data type as strings.
 */
namespace ajaxLib.QueryService.DbRestApi // db_rest_api
{
    public class AjaxCmdSess
    {
        public string group_code { get; set; }
        public string sess_name { get; set; }
        public string data_type { get; set; }
    }
}
