<%@ WebHandler Language="C#" Class="Example" %>
using System.Web;
using System.Web.SessionState;
using ajaxLib;
using Celestial.DB.DataLib;

// The README's example: hands the request, by its "job" value, to one of ajaxLib's calls.
public class Example : IHttpHandler, IRequiresSessionState
{
    public void ProcessRequest(HttpContext context)
    {
        using (var ad = new CAdapter())
        {
            string job = context.Request["job"];
            if (job == "template") context.Response.Write(TemplateHandler.GetTemplate(context, ad.DbConn));
            if (job == "cbo") context.Response.Write(DropDownListHandler.GetDataListInSerializeFormat(context, ad.DbConn));
            if (job == "list") context.Response.Write(DataListHandler.GetDataListByMapInSerializeFormat(context, ad.DbConn));
            if (job == "filters") context.Response.Write(HelperFunc.Serialize(DataListHandler.LoadQueryParamFromSession(context, context.Request["code"])));
            if (job == "execute") context.Response.Write(HelperFunc.ToJSONString(CommandHandler.Execute(context, ad.DbConn)));
        }
    }

    public bool IsReusable { get { return false; } }
}
