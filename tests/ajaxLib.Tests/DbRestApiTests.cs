/*
 * Checks the database-driven command handler end to end. The fixture creates tables and stored
 * procedures, and lays out two handler pages. Each test then inserts ajax_cmd, step and param rows
 * under a unique code, posts JSON to query.ashx and asserts on the reply or on the rows left
 * behind. A second class calls HelperFunc in-process on the same procedures. Both classes share
 * the "server" collection, so their tests run one at a time; the consecutive-id assertions depend
 * on that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ajaxLib.Tests
{
    /// <summary>
    /// The tests' own tables, procedures and handlers for the DB REST API.
    /// </summary>
    public class DbRestApiSetup
    {
        /// <summary>
        /// Every statement here can run again on a database that already has the objects, because
        /// it uses IF NOT EXISTS, CREATE OR REPLACE or a NOT EXISTS guard. Both test classes can
        /// therefore build this fixture against one database.
        /// </summary>
        public DbRestApiSetup()
        {
            Db.Exec("CREATE TABLE IF NOT EXISTS t_order (order_id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(50))");
            Db.Exec("CREATE TABLE IF NOT EXISTS t_line (line_id INT AUTO_INCREMENT PRIMARY KEY, order_id INT, sku VARCHAR(50), seq INT)");
            // Echoes each bound parameter back as a named column, so the test can see exactly what
            // the handler passed in. The blob comes back as HEX text, so bytes 1, 2, 3 compare as
            // "010203".
            Db.Proc("t_types", "p_int INT, p_m2 DECIMAL(19,4), p_m6 DECIMAL(15,6), p_d DATETIME, p_id CHAR(36), p_s VARCHAR(255), " +
                "p_mm TEXT, p_bin BLOB, p_def VARCHAR(50), current_uid VARCHAR(255), url VARCHAR(255), req_sess_id CHAR(36), " +
                "_user_host_ VARCHAR(255), _user_agent_ VARCHAR(255)",
                "SELECT p_int AS i, p_m2 AS m2, p_m6 AS m6, p_d AS d, p_id AS id, p_s AS s, p_mm AS mm, HEX(p_bin) AS bin, p_def AS def, " +
                "current_uid AS uid, url, req_sess_id AS req, _user_host_ AS host, _user_agent_ AS agent;");
            // The first result set is a descriptor with one row per later result set, in order:
            // orders, items, parts, tag, byKey, kv, page, count. The columns are json_var,
            // merge_fld as a "child=parent" field pair, index_key, is_paging_enable,
            // link_with_base and flat. ResultSetsAreShapedByTheDescriptorAcrossSteps asserts the
            // shape that comes out.
            Db.Proc("t_shape", "",
                "SELECT 'orders' AS json_var, NULL AS merge_fld, NULL AS index_key, 0 AS is_paging_enable, 0 AS link_with_base, 0 AS flat " +
                "UNION ALL SELECT 'items', 'oid=oid', NULL, 0, 0, 0 UNION ALL SELECT 'parts', 'sku=sku', NULL, 0, 0, 0 " +
                "UNION ALL SELECT 'tag', 'oid=oid', NULL, 0, 1, 1 UNION ALL SELECT 'byKey', NULL, 'k', 0, 0, 0 " +
                "UNION ALL SELECT 'kv', 'k=k', NULL, 0, 1, 0 UNION ALL SELECT 'page', NULL, NULL, 1, 0, 0 " +
                "UNION ALL SELECT 'count', NULL, NULL, 0, 0, 0;" +
                "SELECT 1 AS oid UNION ALL SELECT 2;" +
                "SELECT 1 AS oid, 'a' AS sku UNION ALL SELECT 2, 'b' UNION ALL SELECT 1, 'c';" +
                "SELECT 'a' AS sku, 'p1' AS part UNION ALL SELECT 'a', 'p2';" +
                "SELECT 2 AS oid, 'red' AS tag;" +
                "SELECT 'x' AS k, 5 AS v;" +
                "SELECT 'x' AS k, 'kx' AS w;" +
                "SELECT 'n1' AS n UNION ALL SELECT 'n2';" +
                "SELECT 9 AS rec_count;");
            // Gives a second step its own descriptor, so the test can show that its "more" array
            // joins the first step's data.
            Db.Proc("t_more", "", "SELECT 'more' AS json_var; SELECT 'm' AS x;");
            // Holds only the three-level orders, items and parts nesting, with no paging, keys or
            // flat links, for the in-process shaping test.
            Db.Proc("t_tree", "", "SELECT 'orders' AS json_var, NULL AS merge_fld UNION ALL SELECT 'items', 'oid=oid' " +
                "UNION ALL SELECT 'parts', 'sku=sku'; SELECT 1 AS oid UNION ALL SELECT 2;" +
                "SELECT 1 AS oid, 'a' AS sku UNION ALL SELECT 2, 'b' UNION ALL SELECT 1, 'c';" +
                "SELECT 'a' AS sku, 'p1' AS part UNION ALL SELECT 'a', 'p2';");
            // The INOUT order_id and result let the handler read values back after the call. The
            // name 'no' inserts nothing and sets result to 'name refused', which reaches the
            // reply's msg.
            Db.Proc("t_order_add", "p_name VARCHAR(50), INOUT order_id INT, INOUT result TEXT",
                "IF p_name = 'no' THEN SET result = 'name refused'; " +
                "ELSE INSERT INTO t_order (name) VALUES (p_name); SET order_id = LAST_INSERT_ID(); SET result = 'ok'; END IF;");
            // SIGNAL raises a database error with the text 'bad sku' before the insert. The
            // rollback test uses it to fail the second step partway through.
            Db.Proc("t_line_add", "order_id INT, sku VARCHAR(50), seq INT, INOUT line_id INT",
                "IF sku = 'bad' THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'bad sku'; END IF; " +
                "INSERT INTO t_line (order_id, sku, seq) VALUES (order_id, sku, seq); SET line_id = LAST_INSERT_ID();");
            Db.Proc("t_order_get", "order_id INT", "SELECT o.name FROM t_order o WHERE o.order_id = order_id;");
            // Sleeps one second, so an async run is still in progress when its first status is
            // queried.
            Db.Proc("t_slow", "", "DO SLEEP(1); SELECT 'done' AS state;");
            Db.Proc("t_count", "", "SELECT COUNT(*) AS n FROM t_order;");
            Db.Proc("t_sess", "t_branch VARCHAR(50), sess_id CHAR(36)", "SELECT t_branch AS branch, sess_id AS sid;");
            // Registers t_branch as a name whose value comes from the session. The NOT EXISTS
            // guard keeps reruns from adding a duplicate row.
            Db.Exec("INSERT INTO ajax_cmd_sess (group_code, sess_name) SELECT 't', 't_branch' FROM DUAL " +
                "WHERE NOT EXISTS (SELECT 1 FROM ajax_cmd_sess WHERE sess_name = 't_branch')");
            // Sets a session value from the query string, then calls ClearMapping so the next
            // query reads the session names again.
            Server.Lay("t/sess.ashx", "<%@ WebHandler Language=\"C#\" Class=\"TestSess\" %>\n" +
                "// puts a value into the session and drops the DB REST API's cached settings\n" +
                "public class TestSess : System.Web.IHttpHandler, System.Web.SessionState.IRequiresSessionState {\n" +
                "  public void ProcessRequest(System.Web.HttpContext c) {\n" +
                "    c.Session[c.Request[\"name\"]] = c.Request[\"value\"];\n" +
                "    ajaxLib.QueryService.CmdDbRestApi.ClearMapping();\n" +
                "  }\n" +
                "  public bool IsReusable { get { return false; } }\n}\n");
            // Requesting this page installs the global checkpoint for every later call. It sets
            // role_id 7 on each call, sets raise_err "0" for module 3, and grants only module 1.
            Server.Lay("t/hook.ashx", "<%@ WebHandler Language=\"C#\" Class=\"TestHook\" %>\n" +
                "// module 1 is granted, 2 refused, 3 handed on to the grants of role 7\n" +
                "public class TestHook : System.Web.IHttpHandler {\n" +
                "  public void ProcessRequest(System.Web.HttpContext c) {\n" +
                "    ajaxLib.QueryService.CmdDbRestApi.SecurityCheckpointGlobal = (module_id, axn_id, args) => {\n" +
                "      args.Data[\"role_id\"] = 7;\n" +
                "      if (module_id == 3) args.Data[\"raise_err\"] = \"0\";\n" +
                "      return module_id == 1;\n" +
                "    };\n" +
                "  }\n" +
                "  public bool IsReusable { get { return false; } }\n}\n");
        }
    }

    /// <summary>
    /// Commands defined in database rows (CmdDbRestApi), run through query.ashx.
    /// </summary>
    [Collection("server")]
    public class DbRestApiTests : IClassFixture<DbRestApiSetup>
    {
        /// <summary>
        /// The data argument is raw JSON placed as the value of "data". The extra argument is
        /// appended verbatim after it, so it must begin with a comma.
        /// </summary>
        private static JObject Call(string code, string data = "{}", string extra = "", CookieContainer cookies = null)
        {
            return Server.Query("{\"code\":\"" + code + "\",\"data\":" + data + extra + "}", cookies);
        }

        /// <summary>
        /// Each spec is caller name, procedure param and type. "def" has the default "fallback" and
        /// the caller omits it. The caller sends uid "someone" and agent "x", yet the reply has the
        /// logged-in "tester" and the orig-user-agent header. url and host are both filled with the
        /// client address.
        /// </summary>
        [Fact]
        public void DataCommandBindsTypedAndNamedParams()
        {
            string code = Db.Unique("types_");
            Guid cmd = Db.AddCmd(code);
            Db.AddStep(cmd, 1, "t_types", json_var: "row", param: new[] { "i:p_int:m0", "m2:p_m2:m2", "m6:p_m6:m6", "d:p_d:d",
                "id:p_id:id", "s:p_s:s", "mm:p_mm:mm", "bin:p_bin:bin", "def:p_def:s:fallback", "uid:current_uid:s", "url:url:s",
                "req:req_sess_id:id", "host:_user_host_:s", "agent:_user_agent_:s" });
            Guid g = Guid.NewGuid();
            // "i" is sent as the string "5" and comes back as the int 5. "m6" is sent as 2.1234567
            // and comes back as 2.123457 through the procedure's DECIMAL(15,6) argument.
            var body = "{\"code\":\"" + code + "\",\"data\":{\"i\":\"5\",\"m2\":1.25,\"m6\":\"2.1234567\",\"d\":\"2024-03-05T14:30:00\"," +
                "\"id\":\"" + g + "\",\"s\":\"text\",\"mm\":\"memo\",\"bin\":\"AQID\",\"uid\":\"someone\",\"agent\":\"x\"}}";
            var reply = Server.Send("POST", "query.ashx", Encoding.UTF8.GetBytes(body), "application/json",
                new Dictionary<string, string> { { "orig-user-agent", "agent-007" } }).json;
            Assert.Equal("ok", (string)reply["msg"]);
            var row = (JObject)Assert.Single((JArray)reply["data"]["row"]);
            Assert.Equal(5, (int)row["i"]);
            Assert.Equal(1.25m, (decimal)row["m2"]);
            Assert.Equal(2.123457m, (decimal)row["m6"]);
            Assert.Equal(new DateTime(2024, 3, 5, 14, 30, 0), (DateTime)row["d"]);
            Assert.Equal(g, (Guid)row["id"]);
            Assert.Equal("text", (string)row["s"]);
            Assert.Equal("memo", (string)row["mm"]);
            Assert.Equal("010203", (string)row["bin"]);
            Assert.Equal("fallback", (string)row["def"]);
            Assert.Equal("tester", (string)row["uid"]);
            Assert.Equal("127.0.0.1", (string)row["url"]);
            Assert.NotEqual(Guid.Empty, (Guid)row["req"]);
            Assert.Equal("127.0.0.1", (string)row["host"]);
            Assert.Equal("agent-007", (string)row["agent"]);
        }

        /// <summary>
        /// Traced result: items attach to orders by oid, and parts attach to items by sku, so sku c
        /// gets an empty parts list. The flat, linked tag becomes an object for order 2 and null
        /// for order 1. byKey is keyed by k, and kv nests under it by k. page is an array of two
        /// rows. rec_count is lifted to the top with the value 9, and no "count" key remains.
        /// </summary>
        [Fact]
        public void ResultSetsAreShapedByTheDescriptorAcrossSteps()
        {
            string code = Db.Unique("shape_");
            Guid cmd = Db.AddCmd(code);
            Db.AddStep(cmd, 1, "t_shape");
            Db.AddStep(cmd, 2, "t_more");
            var data = (JObject)Call(code)["data"];
            Assert.Equal("[{\"oid\":1,\"items\":[{\"sku\":\"a\",\"parts\":[{\"part\":\"p1\"},{\"part\":\"p2\"}]},{\"sku\":\"c\",\"parts\":[]}],\"tag\":null}," +
                "{\"oid\":2,\"items\":[{\"sku\":\"b\",\"parts\":[]}],\"tag\":{\"tag\":\"red\"}}]", data["orders"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal("{\"x\":{\"v\":5,\"kv\":[{\"w\":\"kx\"}]}}", data["byKey"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal(2, ((JArray)data["page"]).Count);
            Assert.Equal(9, (int)data["rec_count"]);
            Assert.Null(data["count"]);
            Assert.Equal("m", (string)data["more"][0]["x"]);
        }

        /// <summary>
        /// Step 1 returns the order_id and result out params. Step 2 has json_var "lines" and runs
        /// for the elements of data.lines. Its order_id spec sets the sixth part, so the value is
        /// taken from the previous step, and line_id is an out param.
        /// </summary>
        private static Guid OrderCmd(string code, int skip_tx = 0)
        {
            Guid cmd = Db.AddCmd(code, incoming: 1, skip_tx: skip_tx);
            Db.AddStep(cmd, 1, "t_order_add", return_msg: 1, param: new[] { "name:p_name:s", "order_id:order_id:m0::order_id", "result:result:s::result" });
            Db.AddStep(cmd, 2, "t_line_add", return_msg: 1, json_var: "lines",
                param: new[] { "order_id:order_id:m0:::1", "sku:sku:s", "seq:seq:m0", "line_id:line_id:m0::line_id" });
            return cmd;
        }

        private static long Count(string sql, params object[] values)
        {
            return Convert.ToInt64(Db.Exec(sql, values));
        }

        /// <summary>
        /// Both lines are inserted. The reply carries them under item_line with their new ids, plus
        /// modified_by "tester".
        /// </summary>
        [Fact]
        public void IncomingDataRunsEachStepAndReturnsTheOutParams()
        {
            string code = Db.Unique("order_");
            OrderCmd(code);
            string name = Db.Unique("A");
            var r = Call(code, "{\"name\":\"" + name + "\",\"lines\":[{\"sku\":\"x\"},{\"sku\":\"y\"}]}");
            Assert.Equal("ok", (string)r["msg"]);
            var data = (JObject)r["data"];
            int order_id = (int)data["order_id"];
            Assert.Equal(order_id, Convert.ToInt32(Db.Exec("SELECT order_id FROM t_order WHERE name = @p0", name)));
            Assert.Equal("ok", (string)data["result"]);
            Assert.Equal("tester", (string)data["modified_by"]);
            var lines = (JArray)data["item_line"];
            Assert.Equal(2, lines.Count);
            Assert.Equal(Convert.ToInt32(Db.Exec("SELECT line_id FROM t_line WHERE order_id = @p0 AND seq = 2 AND sku = 'y'", order_id)), (int)lines[1]["line_id"]);

            // A single object in place of an array is handled as one line: sku z is stored with
            // seq 1.
            string one = Db.Unique("O");
            var single = (JObject)Call(code, "{\"name\":\"" + one + "\",\"lines\":{\"sku\":\"z\"}}")["data"];
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM t_line WHERE order_id = @p0 AND seq = 1 AND sku = 'z'", (int)single["order_id"]));

            // Because the step has return_msg set, the procedure's 'name refused' replaces "ok" as
            // the reply's msg.
            Assert.Equal("name refused", (string)Call(code, "{\"name\":\"no\"}")["msg"]);
        }

        /// <summary>
        /// With the transaction, the error on the second line undoes the order insert too, so no
        /// order with that name remains.
        /// </summary>
        [Fact]
        public void AFailingStepRollsBackUnlessTheCommandSkipsTheTransaction()
        {
            string code = Db.Unique("order_");
            OrderCmd(code);
            string name = Db.Unique("R");
            Assert.Equal("bad sku", (string)Call(code, "{\"name\":\"" + name + "\",\"lines\":[{\"sku\":\"x\"},{\"sku\":\"bad\"}]}")["msg"]);
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM t_order WHERE name = @p0", name));

            // With skip_tx the same request keeps the order and its first line, x, so exactly one
            // joined line row is counted.
            string code2 = Db.Unique("order_");
            OrderCmd(code2, skip_tx: 1);
            Assert.Equal("bad sku", (string)Call(code2, "{\"name\":\"" + name + "\",\"lines\":[{\"sku\":\"x\"},{\"sku\":\"bad\"}]}")["msg"]);
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM t_line l JOIN t_order o ON o.order_id = l.order_id WHERE o.name = @p0", name));
        }

        /// <summary>
        /// An array as data gives one entry per element, each with its data_idx and a result list
        /// holding each step's output with its step_idx.
        /// </summary>
        [Fact]
        public void ADataArrayGivesOneResultPerLine()
        {
            string code = Db.Unique("orders_");
            Guid cmd = Db.AddCmd(code, incoming: 1);
            Db.AddStep(cmd, 1, "t_order_add", return_msg: 1, param: new[] { "name:p_name:s", "order_id:order_id:m0::order_id", "result:result:s::result" });
            var data = (JArray)Call(code, "[{\"name\":\"" + Db.Unique("L") + "\"},{\"name\":\"" + Db.Unique("L") + "\"}]")["data"];
            Assert.Equal(2, data.Count);
            Assert.Equal(1, (int)data[1]["data_idx"]);
            var step = data[1]["result"][0];
            Assert.Equal(0, (int)step["step_idx"]);
            Assert.Equal("ok", (string)step["result"]);
            // The second element's order id is one more than the first's, because the inserts run
            // in order and the collection runs no other test meanwhile.
            Assert.Equal((int)data[0]["result"][0]["order_id"] + 1, (int)step["order_id"]);

            // the steps that a line drills down to join that line's result
            string lines_code = Db.Unique("order_");
            OrderCmd(lines_code);
            var line = Assert.Single((JArray)Call(lines_code, "[{\"name\":\"" + Db.Unique("L") + "\",\"lines\":[{\"sku\":\"x\"},{\"sku\":\"y\"}]}]")["data"]);
            Assert.Equal(new[] { 0, 1 }, line["result"].Select(n => (int)n["step_idx"]));
            var item_line = line["result"][1]["item_line"];
            Assert.Equal((int)item_line[0]["line_id"] + 1, (int)item_line[1]["line_id"]);
        }

        /// <summary>
        /// The finalize step runs after the others. The ordinary step's out params come back under
        /// "r0" and the finalize result set under "ds"."saved". It reads the new order by the id
        /// taken from step 1.
        /// </summary>
        [Fact]
        public void TheFinalizeStepRunsLastWithTheOutParams()
        {
            string code = Db.Unique("fin_");
            Guid cmd = Db.AddCmd(code, incoming: 1);
            Db.AddStep(cmd, 1, "t_order_add", return_msg: 1, param: new[] { "name:p_name:s", "order_id:order_id:m0::order_id", "result:result:s::result" });
            Db.AddStep(cmd, 2, "t_order_get", finalize: 1, json_var: "saved", param: new[] { "order_id:order_id:m0:::1" });
            string name = Db.Unique("F");
            var data = (JObject)Call(code, "{\"name\":\"" + name + "\"}")["data"];
            Assert.Equal("ok", (string)data["r0"]["result"]);
            Assert.Equal(name, (string)data["ds"]["saved"][0]["name"]);
        }

        /// <summary>
        /// The first reply carries only a req_sess_id. Its status is 1 while t_slow sleeps. The
        /// loop polls up to 50 times, 200 ms apart, about ten seconds in all, until status 3.
        /// </summary>
        [Fact]
        public void AnAsyncRunIsFollowedByItsStatus()
        {
            string code = Db.Unique("slow_");
            Db.AddStep(Db.AddCmd(code, run_async: 1), 1, "t_slow");
            var start = Call(code);
            Assert.Equal("ok", (string)start["msg"]);
            string id = (string)start["data"]["req_sess_id"];
            string status = "\"axn\":\"status\",\"id\":\"" + id + "\"";
            var first = Server.Query("{\"code\":\"" + code + "\"," + status + "}");
            Assert.Equal(1, (int)first["data"]["status"]);
            JObject done = first;
            for (int i = 0; i < 50 && (int)done["data"]["status"] != 3; i++)
            {
                Thread.Sleep(200);
                done = Server.Query("{\"code\":\"" + code + "\"," + status + "}");
            }
            Assert.Equal("ok", (string)done["msg"]);
            Assert.Equal("done", (string)done["data"]["result"][0]["state"]);
            // Once the finished result has been read, the same id is no longer known and the reply
            // is "Invalid process session".
            Assert.Equal("Invalid process session", (string)Server.Query("{\"code\":\"" + code + "\"," + status + "}")["msg"]);

            // a run whose result is in the cache is done too
            string cached = Db.Unique("slowc_");
            Db.AddStep(Db.AddCmd(cached, run_async: 1, cache: 1), 1, "t_slow");
            // Two runs of the cached command: one result comes from the cache and must still
            // report status 3 with the same row.
            for (int run = 0; run < 2; run++)
            {
                string cached_status = "{\"code\":\"" + cached + "\",\"axn\":\"status\",\"id\":\"" + (string)Call(cached)["data"]["req_sess_id"] + "\"}";
                done = Server.Query(cached_status);
                for (int i = 0; i < 50 && (int)done["data"]["status"] != 3; i++)
                {
                    Thread.Sleep(200);
                    done = Server.Query(cached_status);
                }
                Assert.Equal("ok", (string)done["msg"]);
                Assert.Equal("done", (string)done["data"]["result"][0]["state"]);
            }
        }

        /// <summary>
        /// The cached command returns the same count after a new order row is inserted. The
        /// uncached one sees the row: the count goes from n to n+1.
        /// </summary>
        [Fact]
        public void CachedDataIsServedFromTheCache()
        {
            string code = Db.Unique("cache_");
            Db.AddStep(Db.AddCmd(code, cache: 1), 1, "t_count");
            var first = Call(code)["data"].ToString();
            Db.Exec("INSERT INTO t_order (name) VALUES (@p0)", Db.Unique("C"));
            var again = Call(code);
            Assert.Equal(first, again["data"].ToString());
            Assert.Equal("ok", (string)again["msg"]);
            string plain = Db.Unique("nocache_");
            Db.AddStep(Db.AddCmd(plain), 1, "t_count");
            long n = (long)Call(plain)["data"][0]["n"];
            Db.Exec("INSERT INTO t_order (name) VALUES (@p0)", Db.Unique("C"));
            Assert.Equal(n + 1, (long)Call(plain)["data"][0]["n"]);
        }

        /// <summary>
        /// With require_sess set, only the command with an ajax_cmd_grant row for uid 'tester' is
        /// allowed. The other gets "access_deny".
        /// </summary>
        [Fact]
        public void ASessionCommandNeedsAGrant()
        {
            string granted = Db.Unique("sess_"), refused = Db.Unique("sess_");
            Db.AddStep(Db.AddCmd(granted, require_sess: 1), 1, "t_count");
            Db.AddStep(Db.AddCmd(refused, require_sess: 1), 1, "t_count");
            Db.Exec("INSERT INTO ajax_cmd_grant (cmd_code, uid) VALUES (@p0, 'tester')", granted);
            Assert.Equal("ok", (string)Call(granted)["msg"]);
            Assert.Equal("access_deny", (string)Call(refused)["msg"]);
        }

        /// <summary>
        /// The hook page must be requested first to install the checkpoint. m1 passes with no grant
        /// row. m2 is refused although 'tester' holds a grant. For m3 the checkpoint says no but
        /// sets raise_err "0", and the grant for role 7 lets it through.
        /// </summary>
        [Fact]
        public void WithAModuleTheGlobalCheckpointDecidesFirst()
        {
            Assert.Equal(200, Server.Get("t/hook.ashx").status);
            string m1 = Db.Unique("mod_"), m2 = Db.Unique("mod_"), m3 = Db.Unique("mod_");
            Db.AddStep(Db.AddCmd(m1, require_sess: 1, module_id: 1), 1, "t_count");
            Db.AddStep(Db.AddCmd(m2, require_sess: 1, module_id: 2), 1, "t_count");
            Db.AddStep(Db.AddCmd(m3, require_sess: 1, module_id: 3), 1, "t_count");
            Db.Exec("INSERT INTO ajax_cmd_grant (cmd_code, uid) VALUES (@p0, 'tester')", m2);
            Db.Exec("INSERT INTO ajax_cmd_grant (cmd_code, role_id) VALUES (@p0, 7)", m3);
            Assert.Equal("ok", (string)Call(m1)["msg"]);
            Assert.Equal("access_deny", (string)Call(m2)["msg"]);
            Assert.Equal("ok", (string)Call(m3)["msg"]);
        }

        [Fact]
        public void EachCallIsRecordedAndSessionValuesAreBound()
        {
            // The cookie jar carries the session that the sess.ashx calls filled. Requests without
            // it get a fresh session.
            var cookies = new CookieContainer();
            Guid sid = Guid.NewGuid();
            Server.Get("t/sess.ashx?name=t_branch&value=B7", cookies);
            Server.Get("t/sess.ashx?name=sess_uid&value=" + sid, cookies);
            string code = Db.Unique("sessval_");
            Guid cmd = Db.AddCmd(code);
            Db.AddStep(cmd, 1, "t_sess", param: new[] { "branch:t_branch:s", "sid:sess_id:id" });
            // The caller sends branch as an empty string, yet t_branch receives the session value
            // B7. sess_id receives the session's sess_uid.
            var row = Call(code, "{\"branch\":\"\"}", cookies: cookies)["data"][0];
            Assert.Equal("B7", (string)row["branch"]);
            Assert.Equal(sid, (Guid)row["sid"]);
            // With no session cookie, the registered session name is bound to null.
            Assert.Null(Call(code)["data"][0]["branch"]);

            // Usage rows can appear after the reply. The loop polls up to 50 times, 100 ms apart,
            // until both calls are counted.
            long n = 0;
            for (int i = 0; i < 50 && n < 2; i++)
            {
                Thread.Sleep(100);
                n = Count("SELECT COUNT(*) FROM ajax_cmd_usage WHERE ajax_cmd_id = @p0 AND current_uid = 'tester' AND url = '127.0.0.1'", cmd);
            }
            Assert.Equal(2, n);
            Assert.Contains(code, (string)Db.Exec("SELECT query_param FROM ajax_cmd_usage WHERE ajax_cmd_id = @p0 LIMIT 1", cmd));

            // when the session names cannot be read, the next call reads them again
            Server.Get("t/sess.ashx?name=t_branch&value=B8", cookies);
            // Renaming the table makes the session names unreadable for the next call, which must
            // then fail. The finally block restores the name so later tests and reruns still find
            // it.
            Db.Exec("RENAME TABLE ajax_cmd_sess TO ajax_cmd_sess_off");
            try
            {
                Assert.NotEqual("ok", (string)Call(code, "{\"branch\":\"\"}", cookies: cookies)["msg"]);
            }
            finally
            {
                Db.Exec("RENAME TABLE ajax_cmd_sess_off TO ajax_cmd_sess");
            }
            // After the failed read, this call reads the names again and binds the new session
            // value B8.
            Assert.Equal("B8", (string)Call(code, "{\"branch\":\"\"}", cookies: cookies)["data"][0]["branch"]);
        }
    }
}

namespace ajaxLib.Tests
{
    /// <summary>
    /// HelperFunc's JSON shaping over a procedure with several result sets, in this process.
    /// </summary>
    [Collection("server")]
    public class JsonShapingTests : IClassFixture<DbRestApiSetup>
    {
        /// <summary>
        /// LoadAsJsonData returns the same list it was given, ending with four entries, one per
        /// result set of t_tree. Entry 0 holds the descriptor rows as JSON objects.
        /// </summary>
        [Fact]
        public void LoadAsJsonDataThenHierarchyAndSubLists()
        {
            using (var ad = new Celestial.DB.DataLib.CAdapter())
            using (var cmd = ad.GetSharedDb2Interface().DbConn.CreateCommand())
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = "t_tree";
                var reuse = new List<JArray> { new JArray() };
                List<JArray> ds = HelperFunc.LoadAsJsonData(cmd, reuse);
                Assert.Same(reuse, ds);
                Assert.Equal(4, ds.Count);
                Assert.Equal("{\"json_var\":\"items\",\"merge_fld\":\"oid=oid\"}", ds[0][1].ToString(Newtonsoft.Json.Formatting.None));

                // Deep copies go to MergeSubList, so its changes stay out of ds, which
                // CreateHierarchyStruct reads next.
                var master = (JArray)ds[1].DeepClone();
                HelperFunc.MergeSubList(master, (JArray)ds[2].DeepClone(), "items", "oid=oid");
                Assert.Equal(2, ((JArray)master[0]["items"]).Count);

                // The same descriptor-driven shape as in the HTTP test, here without tag, so each
                // order has only oid and items.
                JObject r = HelperFunc.CreateHierarchyStruct(ds);
                Assert.Equal("[{\"oid\":1,\"items\":[{\"sku\":\"a\",\"parts\":[{\"part\":\"p1\"},{\"part\":\"p2\"}]},{\"sku\":\"c\",\"parts\":[]}]}," +
                    "{\"oid\":2,\"items\":[{\"sku\":\"b\",\"parts\":[]}]}]", r["orders"].ToString(Newtonsoft.Json.Formatting.None));
            }
        }
    }
}
