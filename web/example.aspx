<%@ Page Language="C#" %><script runat="server">void Page_Load(object s, EventArgs e) { ajaxLib.HelperFunc.IncludeScript(this); }</script><form runat="server"></form>
