using System;
using System.Web;

using Celestial.Common;
using Celestial.Web;

namespace ajaxLib
{
    /// <summary>
    /// Answers the cross-origin preflight (OPTIONS) request by allowing the cross domain call.
    /// </summary>
    public class CORS_OPTIONS : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            if (context.Request.HttpMethod.ToUpper() == "OPTIONS")
            {
                // Drops headers already set so only the cross-domain headers are sent.
                context.Response.ClearHeaders();
                Celestial.Web.CWebFuncs.AllowCrossDomainCall(context);
            }
        }

        public bool IsReusable
        {
            // Not reused, so each request gets a new handler instance.
            get { return false; }
        }
    }
}
