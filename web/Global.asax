<%@ Application Language="C#" %>
<%@ Import Namespace="System.Collections.Generic" %>
<%@ Import Namespace="ajaxLib" %>
<%@ Import Namespace="ajaxLib.QueryService" %>
<%@ Import Namespace="Celestial.Common" %>
<script runat="server">
    // The README's example: one mapping of each kind, reached through example.ashx and query.ashx.
    void Application_Start(object sender, EventArgs e)
    {
        TemplateHandler.AddMap(new TemplateBase { code = "hello", file_name = "hello.html" });

        DropDownListHandler.GetMapping().Add(new DropDownListMapping { code = "cmd_cbo", sql = "pr_example_cmd_cbo", cache_data = true });
        DropDownListHandler.GetMapping().Add(new DropDownListMapping { code = "yes_no", data_list = new List<DropDownListItem> {
            new DropDownListItem { id = "1", text = "yes" }, new DropDownListItem { id = "0", text = "no" } } });

        var list = new DataListMapping { code = "cmd_list", sql = "pr_example_cmd_list", allow_sort = true, data_class_type = typeof(CmdRow) };
        list.stored_proc_param.Add(new StoredProcParam { query_param_name = "in_use", stored_proc_param_name = "is_in_use", data_type = typeof(int) });
        DataListHandler.GetMapping().Add(list);

        CommandHandler.AddMap(new NoteCmd { code = "note", HandleRequest = (args, ad, axn, note) =>
        {
            if (((Note)note).text.IsEmpty()) CValidationException.Throw("text cannot be blank");
            args.result.result = axn;
            args.result.data = note;
        } });
    }

    public class CmdRow
    {
        public string cmd_code { get; set; }
        public string cmd_axn { get; set; }
        public int module_id { get; set; }
    }

    public class Note
    {
        public string text { get; set; }
        public int count { get; set; }
        public DateTime due { get; set; }
        public string axn { get; set; }
    }

    // the typed command; it refuses the action "delete"
    public class NoteCmd : CmdWithDataClassBase<Note>
    {
        public override bool SecurityCheckpoint(CommandRequestArgs args) { return !args.GetAxn().IsEqual("delete"); }
    }
</script>
