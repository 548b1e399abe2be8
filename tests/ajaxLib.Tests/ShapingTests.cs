/*
 * Tests the JSON shaping code without a server or database: CreateHierarchyStruct, MergeSubList,
 * DataLinkObject, MergeDataList and AjaxCmdSettings.Parse. Inputs are JArrays parsed from
 * single-quoted JSON and DataTables built in memory. NewGenArgs creates a GenerateArgs without
 * running its constructor. Settings builds the DataSet that Parse reads, in a form with or without
 * the optional columns and tables, so both shapes can be checked.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Serialization;
using ajaxLib.QueryService.DbRestApi;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ajaxLib.Tests
{
    /// <summary>
    /// JSON shaping that needs no server: both DataLinkObject classes, MergeDataList and
    /// AjaxCmdSettings.Parse.
    /// </summary>
    public class ShapingTests
    {
        /// <summary>
        /// JArray.Parse accepts single quotes, so the literals need no escaping.
        /// </summary>
        private static JArray A(string json) { return JArray.Parse(json); }

        [Fact]
        public void HierarchyNestsDetailRowsUnderTheirMasterAndKeepsTheSource()
        {
            var detail = A("[{'oid':1,'sku':'a'},{'oid':2,'sku':'b'},{'oid':1,'sku':'c'}]");
            // The first array describes the sets that follow, one row each and in order. json_var
            // gives the output key, and merge_fld "oid=oid" links the items to the orders.
            var ds = new List<JArray> { A("[{'json_var':'orders'},{'json_var':'items','merge_fld':'oid=oid'}]"),
                A("[{'oid':1},{'oid':2},{'oid':3}]"), detail };
            JObject r = HelperFunc.CreateHierarchyStruct(ds);
            // Each order gets its matching items with the link field removed, in source order.
            // Order 3 has no match and gets an empty array.
            Assert.Equal("[{\"oid\":1,\"items\":[{\"sku\":\"a\"},{\"sku\":\"c\"}]},{\"oid\":2,\"items\":[{\"sku\":\"b\"}]},{\"oid\":3,\"items\":[]}]",
                r["orders"].ToString(Newtonsoft.Json.Formatting.None));
            // A merged detail set gets no top-level key of its own.
            Assert.Null(r["items"]);
            // CreateHierarchyStruct leaves the source detail rows in place, unlike
            // DataLinkObject.MergeItems.
            Assert.Equal(3, detail.Count);
        }

        [Fact]
        public void HierarchyPagingTakesRecCountAndSingleSetIsList0()
        {
            // The set after a paging list is a one-row count. Its rec_count is copied to the top
            // level, and its own json_var key is not output.
            var ds = new List<JArray> { A("[{'json_var':'list','is_paging_enable':1},{'json_var':'count'}]"),
                A("[{'x':1},{'x':2}]"), A("[{'rec_count':42}]") };
            JObject r = HelperFunc.CreateHierarchyStruct(ds);
            Assert.Equal(2, ((JArray)r["list"]).Count);
            Assert.Equal(42, (int)r["rec_count"]);
            Assert.Null(r["count"]);
            // With the paging flag set but no count set, rec_count is absent.
            r = HelperFunc.CreateHierarchyStruct(new List<JArray> { A("[{'json_var':'list','is_paging_enable':1}]"), A("[{'x':1}]") });
            Assert.Single((JArray)r["list"]);
            Assert.Null(r["rec_count"]);
            // A single array with no descriptor row is returned under the key list0.
            r = HelperFunc.CreateHierarchyStruct(new List<JArray> { A("[{'x':1}]") });
            Assert.Single((JArray)r["list0"]);
        }

        [Fact]
        public void MergeSubListMatchesOnEveryLinkField()
        {
            var master = A("[{'a':1,'b':'x'},{'a':1,'b':'y'}]");
            // Pairs are separated by commas, and a row matches only when every pair is equal.
            // master[0] (1,x) gets nothing because (2,x) differs on a, while master[1] (1,y) gets
            // v 5 with a and b removed.
            HelperFunc.MergeSubList(master, A("[{'a':1,'b':'y','v':5},{'a':2,'b':'x','v':6}]"), "sub", "a=a,b=b");
            Assert.Empty((JArray)master[0]["sub"]);
            Assert.Equal("[{\"v\":5}]", master[1]["sub"].ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void DbRestApiLinkTakesMatchedRowsOutOfTheDetailTable()
        {
            var link = new DataLinkObject();
            // "id=mid" reads the master field id against the detail field mid.
            link.Parse("id=mid");
            var tb = A("[{'mid':1,'v':'a'},{'mid':2,'v':'b'},{'mid':1,'v':'c'}]");
            var row = JObject.Parse("{'id':1}");
            // With false, the matches come back as an array. They are also removed from tb,
            // leaving only the mid 2 row.
            link.MergeItems(row, tb, "sub", false);
            Assert.Equal("[{\"v\":\"a\"},{\"v\":\"c\"}]", row["sub"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Single(tb);

            var row2 = JObject.Parse("{'id':2}");
            link.MergeItems(row2, tb, "sub", true);
            Assert.Equal("b", (string)row2["sub"]["v"]);
            var row3 = JObject.Parse("{'id':9}");
            link.MergeItems(row3, tb, "sub", true);
            // In single-object mode a missing match is written as a JSON null token, not left
            // absent.
            Assert.Equal(JTokenType.Null, row3["sub"].Type);

            var keyed = JObject.Parse("{'k1':{}}");
            // This overload takes the property, its key value as a string and the target token.
            // Here "1" matches the string mid '1'.
            link.MergeItems(keyed.Property("k1"), "1", keyed["k1"], A("[{'mid':'1','v':'z'}]"), "sub", false);
            Assert.Equal("z", (string)keyed["k1"]["sub"][0]["v"]);
        }

        private static GenerateArgs NewGenArgs()
        {
            // the constructor reads the session names from the database; these rules need none
            var g = (GenerateArgs)FormatterServices.GetUninitializedObject(typeof(GenerateArgs));
            g.current_uid = "u1";
            return g;
        }

        [Fact]
        public void MergeResultShapesOutParamsAndDataSets()
        {
            var m = new MergeDataList();
            // With nothing stored it returns null. A lone list0 gives back that JArray itself, and
            // any further set gives back the ds dictionary.
            Assert.Null(m.MergeResult());
            m.ds["list0"] = A("[1]");
            Assert.IsType<JArray>(m.MergeResult());
            m.ds["other"] = A("[2]");
            Assert.Same(m.ds, m.MergeResult());

            var o = new MergeDataList();
            JObject store = o.GetOutParamStore(NewGenArgs(), 0, null);
            store["id"] = 5;
            // Out params alone come back as the store itself. With data sets as well, the result
            // holds r0 for the store and ds for the sets.
            Assert.Same(store, o.MergeResult());
            o.ds["list0"] = A("[1]");
            var both = JObject.FromObject(o.MergeResult());
            Assert.Equal(5, (int)both["r0"]["id"]);
            Assert.Equal(1, (int)both["ds"]["list0"][0]);
        }

        [Fact]
        public void OutParamStoreGivesOneEntryPerDataLineAndItemLine()
        {
            var g = NewGenArgs();
            // out_param becomes an array with one line per data_line_idx. A repeated index returns
            // the same store.
            var m = new MergeDataList { out_param_is_array = true };
            JObject s0 = m.GetOutParamStore(g, 0, null);
            Assert.Same(s0, m.GetOutParamStore(g, 0, null));
            g.data_line_idx = 1;
            JObject s1 = m.GetOutParamStore(g, 0, null);
            Assert.NotSame(s0, s1);
            var lines = (JArray)m.out_param;
            Assert.Equal(2, lines.Count);
            // Each line records data_idx and modified_by, taken from current_uid, and keeps its
            // stores in result.
            Assert.Equal(1, (int)lines[1]["data_idx"]);
            Assert.Equal("u1", (string)lines[1]["modified_by"]);
            Assert.Same(s1, lines[1]["result"][0]);

            // Each distinct item dictionary gets its own store in out_param's item_line array.
            // Repeating seq 1 returns the first store again.
            var single = new MergeDataList { append_out_param_as_array = true };
            JObject i1 = single.GetOutParamStore(g, 0, new Dictionary<string, object> { { "seq", 1 } });
            JObject i2 = single.GetOutParamStore(g, 0, new Dictionary<string, object> { { "seq", 2 } });
            Assert.NotSame(i1, i2);
            Assert.Same(i1, single.GetOutParamStore(g, 0, new Dictionary<string, object> { { "seq", 1 } }));
            Assert.Equal(2, ((JArray)((JObject)single.out_param)["item_line"]).Count);
        }

        /// <summary>
        /// Leading (string, Type) pairs become columns, and the remaining values fill rows one
        /// column count at a time. For example, "a", typeof(int), "b", typeof(string), 1, "x", 2,
        /// "y" gives two columns and two rows.
        /// </summary>
        private static DataTable Table(params object[] cols_then_rows)
        {
            var dt = new DataTable();
            int n = 0;
            while (n < cols_then_rows.Length && cols_then_rows[n] is string && cols_then_rows[n + 1] is Type)
            {
                dt.Columns.Add((string)cols_then_rows[n], (Type)cols_then_rows[n + 1]);
                n += 2;
            }
            for (; n < cols_then_rows.Length; n += dt.Columns.Count)
            {
                var values = new object[dt.Columns.Count];
                Array.Copy(cols_then_rows, n, values, 0, values.Length);
                dt.Rows.Add(values);
            }
            return dt;
        }

        /// <summary>
        /// These are new on every run, so the tests compare against these fields rather than
        /// literals.
        /// </summary>
        private static readonly Guid Cmd = Guid.NewGuid(), Step1 = Guid.NewGuid(), Step2 = Guid.NewGuid();

        private static DataSet Settings(bool optional_columns)
        {
            var ds = new DataSet();
            var t0 = Table("ajax_cmd_id", typeof(Guid), "cmd_code", typeof(string), "cmd_axn", typeof(string), "run_async", typeof(int),
                "require_sess", typeof(int), "handling_incoming_data", typeof(int), "skip_using_db_tx", typeof(int), "cache_data", typeof(int),
                "module_id", typeof(int), Cmd, "c1", "", 0, 1, 1, 0, 1, 7);
            // Step2 is the finalize step, and its seq is 2. Parse sets finalize_step_idx to that
            // 2, while GetFinalizeStep returns steps[1].
            var t1 = Table("ajax_cmd_step_id", typeof(Guid), "seq", typeof(int), "sql_stm", typeof(string), "return_msg", typeof(int),
                "is_finalize_step", typeof(int), Step1, 1, "pr_a", 1, 0, Step2, 2, "pr_b", 0, 1);
            // The parameter rows list Step2 before Step1. The assertions show each row is attached
            // by ajax_cmd_step_id, not by row order.
            var t2 = Table("ajax_cmd_step_id", typeof(Guid), "seq", typeof(int), "caller_param_name", typeof(string), "param_name", typeof(string),
                "data_type", typeof(string), "def_value", typeof(string), "is_out_param", typeof(int), "out_param_name", typeof(string),
                "get_value_from_prev_step", typeof(int),
                Step2, 1, "x", "p_x", "m0", "5", 0, null, 1,
                Step1, 1, "y", "p_y", "s", null, 1, "y_out", 0);
            if (optional_columns)
            {
                // The optional columns are get_override, json_var_name on the second step, and enc
                // on each parameter.
                t0.Columns.Add("get_override", typeof(int)).DefaultValue = 1;
                t0.Rows[0]["get_override"] = 1;
                t1.Columns.Add("json_var_name", typeof(string));
                t1.Rows[1]["json_var_name"] = "fin";
                t2.Columns.Add("enc", typeof(int));
                t2.Rows[0]["enc"] = 2;
                t2.Rows[1]["enc"] = 0;
            }
            ds.Tables.Add(t0);
            ds.Tables.Add(t1);
            ds.Tables.Add(t2);
            if (optional_columns)
            {
                // The notif table's five id_fld columns are read into an array, so id_fld[4] holds
                // "e".
                ds.Tables.Add(Table("notif_code", typeof(string), "step_seq", typeof(int), "id_fld1", typeof(string), "id_fld2", typeof(string),
                    "id_fld3", typeof(string), "id_fld4", typeof(string), "id_fld5", typeof(string), "n1", 2, "a", "b", null, null, "e"));
                ds.Tables.Add(Table("id_fld1", typeof(string), "id_fld2", typeof(string), "id_fld3", typeof(string), "id_fld4", typeof(string),
                    "id_fld5", typeof(string), "axn", typeof(string), "w", null, null, null, null, "approve"));
                // Per-step settings: two rows belong to Step2, and the row with a new Guid matches
                // no step.
                ds.Tables.Add(Table("ajax_cmd_step_id", typeof(Guid), "setting_group", typeof(string), "fld_name", typeof(string), "enc", typeof(int),
                    Step2, "g", "secret", 1, Guid.NewGuid(), "g", "lost", 1, Step2, "g", "plain", 0));
            }
            return ds;
        }

        [Fact]
        public void SettingsParseWithoutOptionalColumnsAndTables()
        {
            var s = new AjaxCmdSettings();
            s.Parse(Settings(false));
            Assert.Equal(Cmd, s.ajax_cmd_id);
            Assert.Equal(1, s.handling_incoming_data);
            Assert.Equal(0, s.cache_data);
            // A missing column leaves the flag false and json_var_name null, and missing tables
            // leave notif and workflow null.
            Assert.False(s.get_override);
            Assert.Equal(7, s.module_id);
            Assert.Equal(2, s.steps.Count);
            Assert.Null(s.steps[1].json_var_name);
            Assert.Equal(2, s.finalize_step_idx);
            Assert.Same(s.steps[1], s.GetFinalizeStep());
            Assert.Equal("p_y", Assert.Single(s.steps[0].param).param_name);
            var px = Assert.Single(s.steps[1].param);
            Assert.Equal("5", px.def_value);
            // get_value_from_prev_step comes through on the Step2 parameter, and the null
            // def_value of p_y stays null.
            Assert.Equal(1, px.get_value_from_prev_step);
            Assert.Null(s.steps[0].param[0].def_value);
            Assert.Null(s.notif);
            Assert.Null(s.workflow);
            Assert.False(s.steps[1].HasEncField());
        }

        [Fact]
        public void SettingsParseWithOptionalColumnsAndAllSixTables()
        {
            var s = new AjaxCmdSettings();
            s.Parse(Settings(true));
            Assert.True(s.get_override);
            Assert.Equal("fin", s.steps[1].json_var_name);
            Assert.Equal(2, s.steps[1].param[0].enc);
            Assert.Equal("e", s.notif[0].id_fld[4]);
            Assert.Equal(2, s.notif[0].step_seq);
            Assert.Equal("approve", s.workflow[0].axn);
            // The settings row with the unmatched step id is dropped, which leaves two for Step2.
            Assert.Equal(2, s.steps[1].settings.Count);
            // A step with no settings rows has null settings, not an empty list.
            Assert.Null(s.steps[0].settings);
            Assert.True(s.steps[1].HasEncField());
            // With no steps parsed, GetFinalizeStep returns null.
            Assert.Null(new AjaxCmdSettings().GetFinalizeStep());
        }
    }
}
