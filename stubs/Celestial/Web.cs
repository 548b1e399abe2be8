// Stand-in for the maker's Celestial.Web library, which no registry serves: only the members
// that ajaxLib calls, written from its callers.
using System.Web;
using System.Web.UI;
using Celestial.Common;

namespace Celestial.Web
{
    public static class CWebFuncs
    {
        /// <summary>
        /// Adds the headers that let a page of another origin call this one.
        /// </summary>
        public static void AllowCrossDomainCall(HttpContext ctx)
        {
            string origin = ctx.Request.Headers["Origin"];
            string headers = ctx.Request.Headers["Access-Control-Request-Headers"];
            ctx.Response.AddHeader("Access-Control-Allow-Origin", origin.IsEmpty() ? "*" : origin);
            ctx.Response.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            ctx.Response.AddHeader("Access-Control-Allow-Headers", headers.IsEmpty() ? "Content-Type, Content-Encoding" : headers);
            ctx.Response.AddHeader("Access-Control-Max-Age", "86400");
            if (origin.IsNotEmpty())
            {
                ctx.Response.AddHeader("Access-Control-Allow-Credentials", "true");
            }
        }

        public static void ItsJSONContent(this HttpContext ctx)
        {
            ctx.Response.ContentType = "application/json";
        }

        public static bool IsJSONContent(this HttpContext ctx)
        {
            return ctx.Request.ContentType.ToStr().ToLower().Contains("json");
        }
    }

    public static class CVisitorInfo
    {
        /// <summary>
        /// The first address in X-Forwarded-For when a proxy set it, else the peer's address.
        /// </summary>
        public static string GetVisitorIP(HttpContext ctx)
        {
            string ip = ctx.Request.Headers["X-Forwarded-For"];
            if (ip.IsNotEmpty())
            {
                return ip.Split(',')[0].Trim();
            }
            return ctx.Request.UserHostAddress.ToStr();
        }
    }

    public static class JsFunctionLib
    {
        /// <summary>
        /// Registers a script include on the page for each {key, url} row.
        /// </summary>
        public static void IncludeScript(Page pg, string[,] js_paths)
        {
            for (int i = 0; i < js_paths.GetLength(0); i++)
            {
                pg.ClientScript.RegisterClientScriptInclude(pg.GetType(), js_paths[i, 0], pg.ResolveClientUrl(js_paths[i, 1]));
            }
        }
    }
}
