/*
 * Session-enabled handler: IRequiresSessionState gives queryBase0 commands read-write session
 * access.
 */
using Celestial.Common;
using Celestial.DB.DataLib;
using Celestial.Web;
using System.Web;
using System.Web.SessionState;

namespace ajaxLib.QueryService
{
    public class queryBase : queryBase0, IRequiresSessionState
    {

    }
}
