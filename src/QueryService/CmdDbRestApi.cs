/*
 * Looks up a command code and action in database-stored settings, checks access, and runs the
 * settings' steps as stored procedures whose results come back as JSON. GetMapItemFromDb fetches
 * the settings through a locked static cache and returns a fresh instance holding them. Execute
 * then either reports an async job's status or calls ProcessRequest. ProcessRequest runs
 * DoProcessRequest inline or on the shared thread pool, where async jobs are kept in a static list
 * that CheckStatus polls, and it also queues a usage record. DoProcessRequest runs everything
 * inside a deadlock-retrying database call. FillParam and SetParamValue bind the parameters, and
 * DoLoadDataFromDb and CreateDataStructure turn readers into a MergeDataList.
 */
using ajaxLib.QueryService.DbRestApi;
using Celestial.Common;
using Celestial.DB;
using Celestial.DB.DataLib;
using Celestial.Security;
using Celestial.Threading;
using Celestial.Web;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Caching;

namespace ajaxLib.QueryService
{
  /// <summary>
  /// An instance carries one settings object for one code and action. Instances come from
  /// GetAjaxCmd, which builds a new one on every lookup, so per-instance fields such as _url last
  /// for one request.
  /// </summary>
  public class CmdDbRestApi : CommandMapping
  {
    /// <summary>
    /// Field names read from the header result set in CreateDataStructure and
    /// ConvertToPagingCounter. FLD_SEQ is also the key of the per-child counter that
    /// DoProcessDataSubObject passes to SetParamValue.
    /// </summary>
    public const string FLD_JSON_VAR = "json_var";
    public const string FLD_MERGE = "merge_fld";
    public const string FLD_LINK_WITH_BASE = "link_with_base";
    public const string FLD_IS_PAGING_ENABLE = "is_paging_enable";
    public const string FLD_INDEX_KEY = "index_key";
    public const string FLD_FLAT = "flat";
    public const string FLD_SEQ = "seq";
    public const string FLD_REC_COUNT = "rec_count";

    /// <summary>
    /// Values kept in GenerateArgs.gen_status and reported by CheckStatus. ProcessRequest sets
    /// STATE_INIT, and DoProcessRequest sets STATE_DONE or STATE_CRASH when it finishes.
    /// </summary>
    public const int STATE_NONE = 0;
    public const int STATE_INIT = 1;
    public const int STATE_RUNNING = 2;
    public const int STATE_DONE = 3;
    public const int STATE_CRASH = 4;

    /// <summary>
    /// Codes matched against a step parameter's data_type. They choose the DbParameter kind and
    /// conversion in FillParam, the emptiness test in SetParamValue and the readback conversion in
    /// GetParamValue. In FillParam, "s" and any unlisted code fall to the 255-character string
    /// branch.
    /// </summary>
    public const string DATA_TYPE_INT = "m0";
    public const string DATA_TYPE_MONEY = "m2";
    public const string DATA_TYPE_MONEY3 = "m3";
    public const string DATA_TYPE_MONEY4 = "m4";
    public const string DATA_TYPE_MONEY5 = "m5";
    public const string DATA_TYPE_MONEY6 = "m6";
    public const string DATA_TYPE_DATE = "d";
    public const string DATA_TYPE_DATETIME = "dt";
    public const string DATA_TYPE_GUID = "id";
    public const string DATA_TYPE_TEXT = "s";
    public const string DATA_TYPE_MEMO = "mm";
    public const string DATA_TYPE_BINARY = "bin";

    /// <summary>
    /// static func => (module_id, axn, args) => result
    /// </summary>
    public static Func<int, int, CommandRequestArgs, bool> SecurityCheckpointGlobal;

    /// <summary>
    /// static func =>
    /// </summary>
    public static Action<CommandMapping, CAdapter, GenerateArgs> OnAfterProcessCompleted = null;

    /// <summary>
    /// static func => (ad, gen_args, param_settings, param_value) => object(param_value)
    /// </summary>
    public static Func<CAdapter, GenerateArgs, AjaxCmdSettingsStepParam, object, object> OnSetParamValue = null;

    /// <summary>
    /// Called by SetParamValue only when the parameter's enc is above zero. Its return value
    /// replaces the value just before it is written to the command.
    /// </summary>
    public static Func<CAdapter, GenerateArgs, AjaxCmdSettingsStepParam, object, object> OnEncodeParamvalue = null;

    /// <summary>
    /// Called by DoLoadDataFromDb for each column whose name matches a step setting with enc above
    /// zero. Its return value replaces the value read from the reader.
    /// </summary>
    public static Func<CAdapter, GenerateArgs, AjaxCmdSettingsStep, AjaxCmdSettingsStepSettings, Object, Object> OnDecodeParamvalue = null;

    /// <summary>
    /// Set only by GetAjaxCmd. The same object is shared by every instance built from one cache
    /// entry.
    /// </summary>
    private AjaxCmdSettings _ajax_cmd_settings;

    public AjaxCmdSettings GetCmdSettings()
    {
      return _ajax_cmd_settings;
    }

    /// <summary>
    /// Returns null when no in-use settings row exists for the code and action, or when loading the
    /// settings threw and the error was logged.
    /// </summary>
    public static CommandMapping GetMapItemFromDb(CommandRequestArgs args)
    {
      string code = args.code;
      string axn = args.GetAxn();
      string current_uid = CFuncs.GetCurrentUid();
      string url = GetUrlFromArgs(args);

      return GetAjaxCmd(code, axn, current_uid, url);
    }

    /// <summary>
    /// When true, SecurityCheckpoint returns true before any other test.
    /// </summary>
    public bool SkipSecurityCheckpoint
    {
      get;
      set;
    }

    /// <summary>
    /// Access is decided in this order: the skip flag, then require_sess being false, then the
    /// global hook when module_id is non-zero, and finally the pr_ajax_cmd_can_access procedure.
    /// The procedure step is reached only when the hook is absent, module_id is zero, or the hook
    /// denied access and args asked not to raise.
    /// </summary>
    public override bool SecurityCheckpoint(CommandRequestArgs args)
    {
      bool result = false;

      if (SkipSecurityCheckpoint)
        return true;

      if (_ajax_cmd_settings != null)
      {
        if (_ajax_cmd_settings.require_sess.IsFalse())
        {
          return true;
        }
      }

      string msg = String.Empty;

      string url = GetUrl(args);
      string code = args.code;
      string axn = args.GetAxn();
      int role_id = -1;

      // read module_id from settings. the security checkpoint, by default, should be done in here.
      if (_ajax_cmd_settings.module_id != 0 && SecurityCheckpointGlobal != null)
      {
        // The action text is turned into a numeric action id for the hook, which receives
        // (module_id, axn_id, args).
        int axn_id = CPermission.TranslateAxn(axn);

        bool success = false;
        bool raise = true;

        try
        {
          success = SecurityCheckpointGlobal(_ajax_cmd_settings.module_id, axn_id, args);
          if (!success)
          {
            // role_id is read only after a denial. A value of 0 is mapped to -1, the same value
            // used when the hook is never consulted, and it is then passed to the stored
            // procedure.
            role_id = args.Data["role_id"].ToInt();
            if (role_id == 0)
              role_id = -1;

            // An empty raise_err keeps raise true. A value that ToBool reads as false lets a
            // denied request fall through to the stored-procedure check instead of failing here.
            string re = args.Data["raise_err"].ToStr();
            if (re.IsNotEmpty())
            {
              raise = re.ToBool();
            }
          }
        }
        catch (CValidationException)
        {
          throw;
        }
        catch (Exception ex)
        {
          // Any other exception from the hook is logged and leaves success false. With raise still
          // true, that ends in access_deny below.
          int module_id = _ajax_cmd_settings != null ? _ajax_cmd_settings.module_id : -9999;
          string err_msg = "module_id={0}, Message={1}, StackTrace={2}".FormatString(module_id, ex.Message, ex.StackTrace);
          CLogEx.AppendError(ex);
        }

        // With raise true, the hook's answer is final: true returns at once and false throws. With
        // raise false, control always continues to the database check.
        if (raise)
        {
          if (!success)
          {
            // !!! Security Checkpoint !!!
            // so long as this is invoked, the process should never have chance to continue after here...
            CValidationException.Throw("access_deny");
          }
          else
          {
            return true;
          }
        }
      }

      // GetCurrentUid substitutes "tester" when no uid is available, so the procedure always
      // receives a non-empty uid.
      string current_uid = GetCurrentUid();

      CAdapter ad = args.GetAdapter();
      // HandleDeadlock may run the lambda more than once. msg is reset on each attempt so a retry
      // never sees a verdict left from a failed try. The call runs outside a transaction.
      CDbFuncs.DbProcessResult dbResult = CDbFuncs.HandleDeadlock(ad, (ad0) =>
      {
        msg = String.Empty;
        CmdDbRestApi.pr_ajax_cmd_can_access(ad, current_uid, ref msg, code, axn, role_id, url);
      }, isInTransaction: false);

      // Any verdict other than "ok", including an empty or null output, is logged as a warning
      // with app, code, action, role and url, and is then rejected.
      if (msg.IsNotEqual("ok"))
      {
        string app_code = CAppVar.GetAppVar("app_code").ToStr();
        string err_msg = "access_deny => app={0} cmd_code={1}, axn={2}, role_id={3}, url={4}".FormatString(app_code, code.ToStr(), axn.ToStr(), role_id, url.ToStr());
        CLogEx.AppendWarning(err_msg);
        CValidationException.Throw("access_deny");
      }

      return true;
    }

    /// <summary>
    /// Builds the stored-procedure command on the adapter's shared connection and transaction.
    /// Parameter names are added without "@", but pr_ajax_cmd_can_access looks them up as "@" plus
    /// the name. The result parameter is a memo set to InputOutput so it carries the verdict back.
    /// </summary>
    private static DbCommand CreateCmd_pr_ajax_cmd_can_access(CAdapter ad)
    {
      DbCommand cmd = ad.GetSharedDb2Interface().DbConn.CreateCommand();
      cmd.Transaction = ad.GetSharedDbTrans2Interface().DbTrans;
      cmd.CommandType = CommandType.StoredProcedure;
      cmd.CommandText = "pr_ajax_cmd_can_access";

      CDbFuncs.AddParam_String(cmd, "current_uid", 255);
      IDbDataParameter p_pr_ajax_cmd_can_access_result = CDbFuncs.AddParam_Memo(cmd, "result");
      p_pr_ajax_cmd_can_access_result.Direction = ParameterDirection.InputOutput;
      CDbFuncs.AddParam_String(cmd, "cmd_code", 50);
      CDbFuncs.AddParam_String(cmd, "cmd_axn", 50);
      CDbFuncs.AddParam_Int32(cmd, "role_id");
      CDbFuncs.AddParam_String(cmd, "url", 255);
      return cmd;
    }

    /// <summary>
    /// Always returns 0. The outcome travels only through the ref result, which is overwritten with
    /// the output value converted by ToStr.
    /// </summary>
    public static object pr_ajax_cmd_can_access(CAdapter ad, string current_uid, ref string result, string cmd_code, string cmd_axn, int role_id, string url)
    {
      using (DbCommand cmd = CmdDbRestApi.CreateCmd_pr_ajax_cmd_can_access(ad))
      {
        cmd.Parameters["@current_uid"].Value = current_uid.ToDbValue();
        // result is sent as input too because the parameter is InputOutput, so the caller's
        // current text reaches the procedure.
        cmd.Parameters["@result"].Value = result.ToDbValue();
        cmd.Parameters["@cmd_code"].Value = cmd_code.ToDbValue();
        cmd.Parameters["@cmd_axn"].Value = cmd_axn.ToDbValue();
        cmd.Parameters["@role_id"].Value = role_id.ToDbValue();
        cmd.Parameters["@url"].Value = url.ToDbValue();

        cmd.ExecuteNonQuery();

        // The output is read only after ExecuteNonQuery, because an output parameter is populated
        // by the provider once the call has run.
        result = cmd.Parameters["@result"].Value.ToStr();

        return 0;
      }
    }

    /// <summary>
    /// Used for gen_args.current_uid, which SetParamValue forces into any "current_uid" parameter.
    /// An empty session uid therefore becomes "tester" in every procedure call.
    /// </summary>
    public string GetCurrentUid()
    {
      string result = CFuncs.GetCurrentUid();
      if (result.IsEmpty())
      {
        result = "tester";
      }
      return result;
    }

    public Guid GetCurrentSecuritySessUid()
    {
      return CFuncs.GetCurrentSecuritySessUid();
    }


    private string _code;
    public override string code
    {
      get
      {
        return _code;
      }
      set
      {
        _code = value;
      }
    }

    /// <summary>
    /// The "status" action polls an async job started earlier. Every other action runs the command.
    /// Validation errors set result.msg without logging. Other exceptions are logged unless they
    /// are ThreadAbortException, and their message is still returned.
    /// </summary>
    public override void Execute(CommandRequestArgs args)
    {
      string axn = args.GetAxn();

      try
      {
        if (axn.IsEqual("status"))
        {
          CheckStatus(args);
        }
        else
        {
          ProcessRequest(args);
        }

      }
      catch (CValidationException ve)
      {
        args.result.msg = ve.Message;
      }
      catch (System.Exception ex)
      {
        if (ex is ThreadAbortException)
        {
        }
        else
        {
          CLogEx.AppendError(ex);
        }
        args.result.msg = ex.Message;
      }
    }

    private void ProcessRequest(CommandRequestArgs args)
    {
      RequestObject req = new RequestObject();
      // jsondata0 is cast to JObject, so any other token type leaves req.param null.
      req.param = args.Data["jsondata0"] as JObject;

      GenerateArgs gen_args = new GenerateArgs();
      gen_args.gen_status = STATE_INIT;
      gen_args.ajax_cmd_settings = _ajax_cmd_settings;
      gen_args.request = req;
      // A new id is made for every request. It is the key AppendSess stores and that CheckStatus
      // later searches for.
      gen_args.req_sess_id = Guid.NewGuid();
      gen_args.current_uid = this.GetCurrentUid();
      gen_args.sess_id = this.GetCurrentSecuritySessUid();
      gen_args.url = GetUrl(args);
      gen_args.user_agent = GetUserAgent(args);
      gen_args.user_host = GetUserHost(args);

      // run_async is read from the settings, not from the request, so each command is configured
      // to be either async or sync.
      bool run_async = gen_args.ajax_cmd_settings.run_async.ToBool();

      if (run_async)
      {
        // The job is registered before it is queued, so a status poll that arrives right after
        // this response can already find the entry.
        AppendSess(gen_args);
        CThreadPool.GetSharedInstance().Add(
          new CCallBackItem(new WaitCallback(DoProcessRequest), gen_args)
        );

        // The async reply holds only req_sess_id. The real data is fetched later through the
        // "status" action, after the job reaches DONE or CRASH.
        args.result.data = new
        {
          req_sess_id = gen_args.req_sess_id
        };
        args.result.msg = "ok";
      }
      else
      {
        // The sync path runs on this thread and copies the outcome. DoProcessRequest catches its
        // own exceptions, so the failure text arrives through result.msg.
        DoProcessRequest(gen_args);
        args.result.data = gen_args.result.data;
        args.result.msg = gen_args.result.msg;
      }

      // The usage record is queued on both paths and runs on its own adapter outside the request's
      // database work. It stores uid, ajax_cmd_id, the serialized parameters and url.
      string url = this.GetUrl(args);
      CThreadPool.GetSharedInstance().Add(new CCallBackItem(new WaitCallback(o0 =>
      {
        using (CAdapter ad = new CAdapter())
        {
          CmdDbRestApi.pr_ajax_cmd_update_usage(ad, gen_args.current_uid, gen_args.ajax_cmd_settings.ajax_cmd_id, HelperFunc.ToJSONString(gen_args.request.param), gen_args.url);
        }
      })));
    }

    /// <summary>
    /// Runs either inline or as a thread-pool callback, taking the GenerateArgs as the state
    /// object. All outcomes are written into gen_args.result and gen_status, and no exception is
    /// let out. This matters on the pool path, where there is no caller to catch one.
    /// </summary>
    private void DoProcessRequest(object stat)
    {
      GenerateArgs gen_args = stat as GenerateArgs;

      string query_param = HelperFunc.ToJSONString(gen_args.request.param);
      // Caching applies only to read commands with cache_data on. The key is built from cmd_code
      // and axn alone, so one cached value is returned whatever parameters the request carries.
      bool should_cache = gen_args.ajax_cmd_settings.handling_incoming_data.IsFalse() && gen_args.ajax_cmd_settings.cache_data.IsTrue();
      string cache_key = null;

      try
      {
        gen_args.result = new ResultObject();

        if (should_cache)
        {
          cache_key = GetAjaxCmdKey(gen_args.ajax_cmd_settings.cmd_code, gen_args.ajax_cmd_settings.axn);
          object cached_result = CFuncs.Cache_GetItem(cache_key);
          // A cache hit sets DONE and returns before any adapter is opened.
          // OnAfterProcessCompleted is not called on this path.
          if (cached_result != null)
          {
            gen_args.result.data = cached_result;
            gen_args.result.msg = "ok";
            gen_args.gen_status = STATE_DONE;
            return;
          }
        }

        using (CAdapter ad = new CAdapter())
        {
          // The deadlock handler may rerun the whole step chain. A transaction is used unless
          // skip_using_db_tx is non-zero.
          CDbFuncs.DbProcessResult dbResult = CDbFuncs.HandleDeadlock(ad, (ad0) =>
          {
            MergeDataList dsList = DoExecStoredProc(ad, gen_args);
            gen_args.result.data = dsList.MergeResult();
            gen_args.result.msg = "ok";

            gen_args.gen_status = STATE_DONE;
          }, isInTransaction: gen_args.ajax_cmd_settings.skip_using_db_tx == 0);

          // The result is cached and the post-processing hook runs only after a successful
          // database pass, so a failed run is never cached.
          if (dbResult == CDbFuncs.DbProcessResult.Success)
          {
            if (should_cache)
            {
              CFuncs.Cache_AddItem(cache_key, gen_args.result.data);
            }

            if (OnAfterProcessCompleted != null)
            {
              // A failing hook is logged and its message replaces "ok". gen_status stays DONE, so
              // a status poll returns the data together with that message.
              try
              {
                OnAfterProcessCompleted(this, ad, gen_args);
              }
              catch (Exception aex)
              {
                CLogEx.AppendError(aex);
                gen_args.result.msg = aex.Message;
              }
            }
          }
          else if (dbResult != CDbFuncs.DbProcessResult.Success)
          {
            // A non-success result from the deadlock handler is reported as "failed" with
            // STATE_CRASH, without its own exception text.
            gen_args.result.msg = "failed";
            gen_args.gen_status = STATE_CRASH;
          }
        }
      }
      catch (CValidationException cve)
      {
        // A validation failure counts as finished, not crashed. CheckStatus then returns
        // STATE_DONE with the validation message and whatever data was set.
        gen_args.result.msg = cve.Message;
        gen_args.gen_status = STATE_DONE;
      }
      catch (Exception ex)
      {
        // The log entry includes the serialized request parameters so the failing input can be
        // reproduced.
        string err_msg = "Failed to run the ajax process with param: " + query_param + ". Err: " + ex.Message + ". StackTrack: " + ex.StackTrace;
        CLogEx.AppendError(err_msg);
        gen_args.gen_status = STATE_CRASH;
        gen_args.result.msg = ex.Message;
      }
    }

    /// <summary>
    /// Builds the usage-logging procedure command on the adapter's shared connection and
    /// transaction. pr_ajax_cmd_update_usage fills its parameters by "@" name.
    /// </summary>
    private static DbCommand CreateCmd_pr_ajax_cmd_update_usage(CAdapter ad)
    {
      DbCommand cmd = ad.GetSharedDb2Interface().DbConn.CreateCommand();
      cmd.Transaction = ad.GetSharedDbTrans2Interface().DbTrans;
      cmd.CommandType = CommandType.StoredProcedure;
      cmd.CommandText = "pr_ajax_cmd_update_usage";

      CDbFuncs.AddParam_String(cmd, "current_uid", 255);
      CDbFuncs.AddParam_Guid(cmd, "ajax_cmd_id");
      CDbFuncs.AddParam_Memo(cmd, "query_param");
      CDbFuncs.AddParam_String(cmd, "url", 255);
      return cmd;
    }

    /// <summary>
    /// Always returns 0. It is called only from the queued callback in ProcessRequest, with a fresh
    /// adapter.
    /// </summary>
    private static object pr_ajax_cmd_update_usage(CAdapter ad, string current_uid, Guid ajax_cmd_id, string query_param, string url)
    {
      using (DbCommand cmd = CmdDbRestApi.CreateCmd_pr_ajax_cmd_update_usage(ad))
      {
        cmd.Parameters["@current_uid"].Value = current_uid.ToDbValue();
        cmd.Parameters["@ajax_cmd_id"].Value = ajax_cmd_id.ToDbValue();
        cmd.Parameters["@query_param"].Value = query_param.ToDbValue();
        cmd.Parameters["@url"].Value = url.ToDbValue();

        cmd.ExecuteNonQuery();

        return 0;
      }
    }

    private string _url;
    /// <summary>
    /// The url is worked out once per instance and reused. The first args passed in decides the
    /// value for later calls.
    /// </summary>
    private string GetUrl(CommandRequestArgs args)
    {
      if (_url == null)
      {
        _url = GetUrlFromArgs(args);
      }
      return _url;
    }

    /// <summary>
    /// Joins the visitor address and the passthrough-url header with "=&gt;". For example, host "h"
    /// and header "/orders" give "h=&gt;/orders", and an empty host gives "=&gt;/orders". Without
    /// that header only the host is returned, and with no context or headers the result is empty.
    /// </summary>
    public static string GetUrlFromArgs(CommandRequestArgs args)
    {
      if (args.context == null || args.context.Request == null || args.context.Request.Headers == null)
      {
        return String.Empty;
      }
      string url = CmdDbRestApi.GetUserHost(args);
      string passthrough_url = args.context.Request.Headers["passthrough-url"];
      if (passthrough_url.IsNotEmpty())
      {
        if (url.IsNotEmpty())
        {
          url = url + "=>" + passthrough_url;
        }
        else
        {
          url = "=>" + passthrough_url;
        }
      }
      return url;
    }

    public static string GetUserHost(CommandRequestArgs args)
    {
      return CVisitorInfo.GetVisitorIP(args.context);
    }

    public static string GetUserAgent(CommandRequestArgs args)
    {
      // The orig-user-agent header takes precedence. The request's own UserAgent is used only when
      // that header is empty.
      string user_agent = args.context.Request.Headers["orig-user-agent"];
      if (user_agent.IsEmpty())
      {
        user_agent = args.context.Request.UserAgent;
      }

      return user_agent;
    }

    // THE main executive
    private MergeDataList DoExecStoredProc(CAdapter ad, GenerateArgs gen_args)
    {
      // handling_incoming_data chooses the write path, which walks nested JSON through the steps,
      // or the read path, which runs every step in order. The elapsed time goes only to debug
      // output.
      MergeDataList result = new MergeDataList();

      Stopwatch watch = new Stopwatch();
      watch.Start();

      if (gen_args.ajax_cmd_settings.handling_incoming_data.IsTrue())
      {
        this.DoProcessIncomingData(ad, gen_args, result);
      }
      else
      {
        this.DoGetDataList(ad, gen_args, result);
      }

      double perf = watch.Elapsed.TotalMilliseconds;
      Debug.WriteLine(String.Format("CmdDbRestApi.DoExecStoredProc: cmd_code={0}, axn={1}, exec_ms={2}", gen_args.ajax_cmd_settings.cmd_code, gen_args.ajax_cmd_settings.axn, perf));

      return result;
    }

    /// <summary>
    /// Fills cmd with one parameter per step.param entry. A value is taken from data_param by
    /// caller_param_name first. Failing that, for get_value_from_prev_step, it is taken from
    /// outputs stored by earlier steps. def_value is used last. The value is then converted for its
    /// data_type, and SetParamValue may still override it.
    /// </summary>
    private static void FillParam(CAdapter ad, DbCommand cmd, GenerateArgs gen_args, AjaxCmdSettingsStep step, int step_idx, JObject data_param = null, Dictionary<string, object> rt_val0 = null, MergeDataList result = null)
    {
      object user_value = null;

      // On the read path no object is passed in. The request's data parameter is used, or failing
      // that the first element of a "data" array, and otherwise data_param stays null.
      if (data_param == null)
      {
        // either from {data:{...}} or ...
        data_param = gen_args.request.GetDataParam();
        if (data_param == null)
        {
          JToken ctoken = null;
          if (gen_args.request.param.TryGetValue("data", out ctoken))
          {
            JArray data_arr = ctoken as JArray;
            if (data_arr != null && data_arr.Count > 0)
            {
              data_param = data_arr[0] as JObject;
            }
          }
        }
      }

      if (step.param != null)
      {
        foreach (AjaxCmdSettingsStepParam p in step.param)
        {
          user_value = null;
          JToken ctoken = null;

          // A key that is present wins even when it holds a JSON null. In that case user_value
          // becomes null and def_value may then apply.
          if (data_param != null && data_param.TryGetValue(p.caller_param_name, out ctoken))
          {
            user_value = ctoken.Value<object>();
          }
          else if (p.get_value_from_prev_step.IsTrue() && result != null && result.out_param != null)
          {
            // The append-as-array flag is switched off while the output store is fetched and
            // restored at the end of this block. GetOutParamStore is therefore always called here
            // with the flag cleared.
            bool has_update_as_app_array = result.append_out_param_as_array;
            result.append_out_param_as_array = false;
            JToken tok;
            JObject o_out_param = result.GetOutParamStore(gen_args, step_idx, rt_val0);
            if (o_out_param != null)
            {
              // In the store, the caller-side name is tried before out_param_name. An empty
              // out_param_name skips the second lookup.
              if (o_out_param.TryGetValue(p.caller_param_name, out tok))
              {
                user_value = tok.Value<object>();
              }
              else if (p.out_param_name.IsNotEmpty() && o_out_param.TryGetValue(p.out_param_name, out tok))
              {
                user_value = tok.Value<object>();
              }

              if (user_value == null)
              {
                // Fallback search: only the first array-valued property is searched, because of
                // the break below, and it is searched from its last element backwards. For
                // example, {"lines":[{"a":1},{"a":2}]} gives 2 for caller name "a".
                foreach (JProperty oo in o_out_param.Properties())
                {
                  if (oo.Value.Type == JTokenType.Array)
                  {
                    JArray oot = oo.Value as JArray;
                    if (oot != null)
                    {
                      int idx = oot.Count - 1;
                      while (user_value == null && idx >= 0)
                      {
                        o_out_param = oot[idx] as JObject;
                        if (o_out_param.TryGetValue(p.caller_param_name, out tok))
                        {
                          user_value = tok.Value<object>();
                        }
                        else if (p.out_param_name.IsNotEmpty() && o_out_param.TryGetValue(p.out_param_name, out tok))
                        {
                          user_value = tok.Value<object>();
                        }

                        if (user_value == null)
                        {
                          idx--;
                        }
                      }
                    }
                    break;
                  }
                }
              }
            }
            result.append_out_param_as_array = has_update_as_app_array;
          }

          // final effort: default value
          if (user_value == null && p.def_value != null)
          {
            user_value = p.def_value;
          }


          DbParameter dbp = null;
          // Currency parameters are used for m2, m3 and m4. m5 and m6 use a double with precision
          // 15 and scale 5 or 6. All six codes convert the value through ToDbl.
          if (p.data_type.IsEqual(DATA_TYPE_INT))
          {
            dbp = CDbFuncs.AddParam_Int32(cmd, p.param_name);
            user_value = user_value.ToInt();
          }
          else if (p.data_type.IsEqual(DATA_TYPE_MONEY))
          {
            dbp = CDbFuncs.AddParam_Currency(cmd, p.param_name);
            user_value = user_value.ToDbl();
          }
          else if (p.data_type.IsEqual(DATA_TYPE_MONEY3))
          {
            dbp = CDbFuncs.AddParam_Currency(cmd, p.param_name);
            user_value = user_value.ToDbl();
          }
          else if (p.data_type.IsEqual(DATA_TYPE_MONEY4))
          {
            dbp = CDbFuncs.AddParam_Currency(cmd, p.param_name);
            user_value = user_value.ToDbl();
          }
          else if (p.data_type.IsEqual(DATA_TYPE_MONEY5))
          {
            dbp = CDbFuncs.AddParam_Double(cmd, p.param_name, 15, 5);
            user_value = user_value.ToDbl();
          }
          else if (p.data_type.IsEqual(DATA_TYPE_MONEY6))
          {
            dbp = CDbFuncs.AddParam_Double(cmd, p.param_name, 15, 6);
            user_value = user_value.ToDbl();
          }
          else if (p.data_type.IsEqual(DATA_TYPE_GUID))
          {
            dbp = CDbFuncs.AddParam_Guid(cmd, p.param_name);
            user_value = user_value.ToGuid();
          }
          else if (p.data_type.IsEqual(DATA_TYPE_DATE))
          {
            dbp = CDbFuncs.AddParam_DateTime(cmd, p.param_name);
            // A date that converts to the empty value becomes null, which SetParamValue then
            // writes as DBNull.
            DateTime user_date = user_value.ToDate();
            if (user_date.IsEmpty())
            {
              user_value = null;
            }
            else
            {
              user_value = user_date;
            }
          }
          else if (p.data_type.IsEqual(DATA_TYPE_MEMO))
          {
            dbp = CDbFuncs.AddParam_Memo(cmd, p.param_name);
            if (user_value != null)
            {
              user_value = user_value.ToStr();
            }
          }
          else if (p.data_type.IsEqual(DATA_TYPE_BINARY))
          {
            dbp = CDbFuncs.AddParam_Binary(cmd, p.param_name);
            if (user_value != null)
            {
              // Binary values arrive as Base64 text. Convert.FromBase64String throws
              // FormatException on malformed input, and that aborts the whole request through
              // DoProcessRequest's handler.
              byte[] b = Convert.FromBase64String(user_value.ToStr());
              user_value = b;
            }
          }
          else
          {
            // "s", "dt" and any unknown code end up here as a 255-character string parameter.
            dbp = CDbFuncs.AddParam_String(cmd, p.param_name, 255);
            if (user_value != null)
            {
              user_value = user_value.ToStr();
            }
          }

          // Output parameters are InputOutput, so the value filled here is also sent in.
          // GetParamValue reads them back after execution.
          if (p.is_out_param.IsTrue())
          {
            dbp.Direction = ParameterDirection.InputOutput;
          }

          // Runs after the parameter exists, because SetParamValue assigns through
          // cmd.Parameters["@" + name].
          SetParamValue(ad, cmd, p, gen_args, user_value, rt_val0);
        }
      }
    }

    /// <summary>
    /// according to the name of the parameter, i overwrite the value by specified value
    /// example: @uid => "current_uid"..which must be "test" for tester, or else it will be the real user uid
    /// </summary>
    /// <param name="cmd"></param>
    /// <param name="p"></param>
    /// <param name="user_value"></param>
    private static void SetParamValue(CAdapter ad, DbCommand cmd, AjaxCmdSettingsStepParam p, GenerateArgs gen_args, object user_value, Dictionary<string, object> rt_val0 = null)
    {
      // Reserved names are handled first. current_uid, _user_host_, _user_ip_ and _user_agent_ are
      // always overwritten. sess_id, sid, url, req_sess_id and _req_sess_id_ are filled only when
      // empty. seq comes from rt_val0 when present. Any other parameter that is empty for its type
      // takes a session value, or else the OnSetParamValue hook. Encoding comes next, and null is
      // finally written as DBNull.
      if (p.param_name.IsEqual("current_uid"))
      {
        user_value = gen_args.current_uid;
      }
      else if (p.param_name.IsEqual("sess_id") || p.param_name.IsEqual("sid"))
      {
        if (user_value.ToGuid().IsEmpty())
        {
          user_value = gen_args.sess_id;
        }
      }
      else if (p.param_name.IsEqual("url"))
      {
        if (user_value.ToStr().IsEmpty())
        {
          user_value = gen_args.url;
        }
      }
      else if (p.param_name.IsEqual("req_sess_id") || p.param_name.IsEqual("_req_sess_id_"))
      {
        if (user_value.ToGuid().IsEmpty())
        {
          user_value = gen_args.req_sess_id;
        }
      }
      else if (p.param_name.IsEqual(FLD_SEQ))
      {
        if (rt_val0 != null)
        {
          object seq0;
          if (rt_val0.TryGetValue(FLD_SEQ, out seq0))
          {
            user_value = seq0.ToInt();
          }
        }
      }
      else if (p.param_name.IsEqual("_user_host_") || p.param_name.IsEqual("_user_ip_"))
      {
        user_value = gen_args.user_host;
      }
      else if (p.param_name.IsEqual("_user_agent_"))
      {
        user_value = gen_args.user_agent;
      }
      else if (user_value.ToStr().IsEmpty() || (p.data_type.IsEqual(DATA_TYPE_GUID) && user_value.ToGuid().IsEmpty()) || (p.data_type.IsEqual(DATA_TYPE_INT) && user_value.ToInt().IsEmpty()) || (p.data_type.IsEqual(DATA_TYPE_MONEY) && user_value.ToDbl().IsEmpty()) || (p.data_type.IsEqual(DATA_TYPE_MONEY3) && user_value.ToDbl().IsEmpty()) || (p.data_type.IsEqual(DATA_TYPE_MONEY4) && user_value.ToDbl().IsEmpty()) || (p.data_type.IsEqual(DATA_TYPE_MONEY5) && user_value.ToDbl().IsEmpty()) || (p.data_type.IsEqual(DATA_TYPE_MONEY6) && user_value.ToDbl().IsEmpty()))
      {
        // sess_val is the per-request dictionary that CopySysSessInfo fills from the HTTP session.
        // It is searched by the procedure's own parameter name.
        if (gen_args.sess_val.TryGetValue(p.param_name, out var sess_val))
        {
          user_value = sess_val;
        }
        else // final effort... priority is the lowest..
        {
          if (OnSetParamValue != null)
          {
            user_value = OnSetParamValue.Invoke(ad, gen_args, p, user_value);
          }
        }
      }

      // encoding...
      if(p.enc > 0)
      {
        if(OnEncodeParamvalue != null)
        {
          user_value = OnEncodeParamvalue.Invoke(ad, gen_args, p, user_value);
        }
      }

      if (user_value != null)
      {
        cmd.Parameters["@" + p.param_name].Value = user_value;
      }
      else
      {
        cmd.Parameters["@" + p.param_name].Value = System.DBNull.Value;
      }


    }

    /// <summary>
    /// readback from databyse and store it for later use.
    /// </summary>
    /// <param name="cmd"></param>
    /// <param name="p"></param>
    /// <param name="gen_args"></param>
    /// <param name="result"></param>
    private static object GetParamValue(DbCommand cmd, AjaxCmdSettingsStepParam p, GenerateArgs gen_args, MergeDataList result, int step_idx, Dictionary<string, object> rt_val0)
    {
      // Reads one output parameter after execution. It stores the value, converted for its
      // data_type, under out_param_name in the output store for this step, where FillParam later
      // finds it for get_value_from_prev_step. "dt" and text codes are stored as strings, and the
      // raw provider value is returned.
      object result_value = cmd.Parameters["@" + p.param_name].Value;
      JObject master = result.GetOutParamStore(gen_args, step_idx, rt_val0);
      if (p.data_type.IsEqual(DATA_TYPE_INT))
      {
        master[p.out_param_name] = result_value.ToInt();
      }
      else if (p.data_type.IsEqual(DATA_TYPE_MONEY))
      {
        master[p.out_param_name] = result_value.ToDbl();
      }
      else if (p.data_type.IsEqual(DATA_TYPE_MONEY3))
      {
        master[p.out_param_name] = result_value.ToDbl();
      }
      else if (p.data_type.IsEqual(DATA_TYPE_MONEY4))
      {
        master[p.out_param_name] = result_value.ToDbl();
      }
      else if (p.data_type.IsEqual(DATA_TYPE_MONEY5))
      {
        master[p.out_param_name] = result_value.ToDbl();
      }
      else if (p.data_type.IsEqual(DATA_TYPE_MONEY6))
      {
        master[p.out_param_name] = result_value.ToDbl();
      }
      else if (p.data_type.IsEqual(DATA_TYPE_GUID))
      {
        master[p.out_param_name] = result_value.ToGuid();
      }
      else if (p.data_type.IsEqual(DATA_TYPE_DATE))
      {
        master[p.out_param_name] = result_value.ToDate();
      }
      else
      {
        master[p.out_param_name] = result_value.ToStr();
      }

      return result_value;
    }


    /// <summary>
    /// params: {"data": [...]}
    ///   ...=> {"data": {...}}
    /// set_name: multiple item of the same element should be emitted in array. e.g. "type":[], 
    ///           orders merged by Auto-join (e.g. order_id) should set_name="@order_id"
    ///           orders merhed by predefined data-linking: set_name="order" (singular form~ signify by 'data-linking' or 'merge_field')
    /// </summary>
    private void DoProcessIncomingData(CAdapter ad, GenerateArgs gen_args, MergeDataList result)
    {
      // A "data" array is processed one element at a time from step 0, with drill-down on.
      // out_param_is_array is set and data_line_idx counts the elements (0, 1, 2, ...). Without an
      // array, the single data object is processed once and its output store is stamped with
      // modified_on and modified_by.
      JArray params_arr = gen_args.request.param["data"] as JArray;
      JObject param;
      int step_idx = 0;

      gen_args.data_line_idx = 0; // default is zero
      if (params_arr != null)
      {
        result.out_param_is_array = true;
        foreach (JToken param0 in params_arr)
        {
          param = param0 as JObject;
          this.DoProcessDataObject(ad, gen_args, result, param, step_idx, drill_down: true);
          gen_args.data_line_idx++;
        }
      }
      else
      {
        param = gen_args.request.GetDataParam();
        this.DoProcessDataObject(ad, gen_args, result, param, step_idx, drill_down: true);

        // The stamp goes into the output store read back by the caller. It is not sent to any
        // procedure here.
        JObject store = result.GetOutParamStore(gen_args, step_idx, null);
        if(store != null)
        {
          store["modified_on"] = DateTime.Now;
          store["modified_by"] = gen_args.current_uid;
        }
      }

      // Last() throws InvalidOperationException on an empty step list. A finalize step runs once
      // after all data lines, with outputs appended as an array and drill-down off.
      AjaxCmdSettingsStep final_step = gen_args.ajax_cmd_settings.steps.Last();
      if (final_step != null && final_step.is_finalize_step.IsTrue())
      {
        // !!! the data_param..still uses the incoming parameter without "assert":{} 
        //     because => those param[prev_step].assert should not override the actual param[param_in] defined in future item.
        step_idx = gen_args.ajax_cmd_settings.steps.Count - 1;
        result.append_out_param_as_array = true;
        param = gen_args.request.GetDataParam();
        this.DoProcessDataObject(ad, gen_args, result, param, step_idx, drill_down: false);
      }

    }

    /// <summary>
    /// Runs one step for one JSON object. With return_msg the procedure is executed for its output
    /// parameters; otherwise its result sets are read and merged into result. After the step,
    /// nested objects or arrays in data_param may drive further steps through
    /// DoProcessDataSubObject.
    /// </summary>
    private void DoProcessDataObject(CAdapter ad, GenerateArgs gen_args, MergeDataList result, JObject data_param, int step_idx, Dictionary<string, Object> rt_val0 = null, bool drill_down = true)
    {
      AjaxCmdSettingsStep step = gen_args.ajax_cmd_settings.steps[step_idx];

      using (DbCommand cmd = ad.GetSharedDb2Interface().DbConn.CreateCommand())
      {
        cmd.Transaction = ad.GetSharedDbTrans2Interface().DbTrans;
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = step.sql_stm;

        Stopwatch watch = new Stopwatch();
        watch.Start();

        FillParam(ad, cmd, gen_args, step, step_idx, data_param, rt_val0, result);

        double perf_fill_param = watch.Elapsed.TotalMilliseconds;
        watch.Restart();

        if (step.return_msg.IsTrue())
        {
          cmd.ExecuteNonQuery();

          double perf_exec1 = watch.Elapsed.TotalMilliseconds;
          Debug.WriteLine(String.Format("==> step_idx={0} => fill_param_ms={1}, exec_ms={2}", step_idx, perf_fill_param, perf_exec1));

          object result_value;
          // Only parameters with is_out_param exactly 1 are read back, in the order they are
          // declared in the step.
          var lst = step.param.Where(n => n.is_out_param == 1);
          foreach (AjaxCmdSettingsStepParam p in lst)
          {
            result_value = GetParamValue(cmd, p, gen_args, result, step_idx, rt_val0);

            // A text or memo output named "result" is passed to ThrowIfFailed. A failing value
            // throws CValidationException, which stops the remaining steps and lines.
            if ((p.data_type.IsEqual(DATA_TYPE_TEXT) || p.data_type.IsEqual(DATA_TYPE_MEMO)) && p.param_name.IsEqual("result"))
            {
              CValidationException.ThrowIfFailed(result_value.ToStr());
            }
          }
        }
        else
        {
          List<JArray> ds = new List<JArray>();

          DoLoadDataFromDb(cmd, ds, ad, gen_args, step);


          double perf_exec1 = watch.Elapsed.TotalMilliseconds;
          watch.Restart();

          CreateDataStructure(gen_args, ds, result);

          double perf_create_struct = watch.Elapsed.TotalMilliseconds;
          Debug.WriteLine(String.Format("CmdDbRestApi.DoProcessDataObject() => step_idx={0} => fill_param_ms={1}, exec_ms={2}, create_struct_ms={3}", step_idx, perf_fill_param, perf_exec1, perf_create_struct));
        }
      }

      int step_total = gen_args.ajax_cmd_settings.steps.Count;

      // A single-step command never drills down. Two steps with finalize_step_idx equal to 2 stop
      // here. Otherwise nested values are processed only when an object was given and drill_down
      // is on.
      if (step_total == 1)
      { }
      else if (step_total == 2 && gen_args.ajax_cmd_settings.finalize_step_idx == 2)
      {
        return;
      }
      else
      {
        if (data_param != null && drill_down)
        {
          DoProcessDataSubObject(ad, gen_args, result, data_param, step_idx, rt_val0, drill_down);
        }
      }
    }

    /// <summary>
    /// For each array or object property, a step whose json_var_name equals the property name is
    /// chosen; otherwise the index after the current step is used. Each array element or object is
    /// then run as its own DoProcessDataObject call, with a seq counter passed in rt_val0.
    /// </summary>
    private void DoProcessDataSubObject(CAdapter ad, GenerateArgs gen_args, MergeDataList result, JObject data_param, int step_idx, Dictionary<string, Object> rt_val0 = null, bool drill_down = true)
    {
      JToken ctoken;
      JArray data_arr;
      JObject data_param_1;

      // seq starts at 1 and counts across all properties of this object without being reset. For
      // example, an array of two items gets 1 and 2, and an object property after it gets 3.
      int seq = 1;
      Dictionary<string, Object> store = null;

      step_idx++;
      int fld_step_idx = step_idx;
      foreach (JProperty jfld in data_param.Properties())
      {
        ctoken = jfld.Value;
        if (ctoken.Type == JTokenType.Array || ctoken.Type == JTokenType.Object)
        {
          string fld_name = jfld.Name;
          if (fld_name.IsNotEmpty())
          {
            for (int x = 0; x < gen_args.ajax_cmd_settings.steps.Count; x++)
            {
              AjaxCmdSettingsStep step0 = gen_args.ajax_cmd_settings.steps[x];
              if (step0.json_var_name.IsNotEmpty() && step0.json_var_name.IsEqual(fld_name))
              {
                fld_step_idx = x;
                break;
              }
            }
          }

          if (gen_args.ajax_cmd_settings.steps.Count <= fld_step_idx)
          {
            // A child step index past the end of the step list is rejected as a validation error
            // before any child call is made.
            CValidationException.Throw("ajax cmd step is missing");
          }

          // One dictionary is reused and cleared for each property. Its only key is FLD_SEQ, which
          // SetParamValue reads for a "seq" parameter.
          if (store == null)
          {
            store = new Dictionary<string, Object>();
          }
          else
          {
            store.Clear();
          }

          if (ctoken.Type == JTokenType.Array)
          {
            /* implicit/explictic compound field */
            data_arr = (JArray)ctoken;

            // Array children append their outputs as an array entry each. The flag stays set after
            // this loop.
            result.append_out_param_as_array = true;
            foreach (JToken child_ctoken in data_arr)
            {
              store[FLD_SEQ] = seq;
              data_param_1 = child_ctoken as JObject;
              this.DoProcessDataObject(ad, gen_args, result, data_param_1, fld_step_idx, store, drill_down: true);

              seq++;
            }
          }
          else if (ctoken.Type == JTokenType.Object)
          {
            store[FLD_SEQ] = seq;
            /* explicit field */
            data_param_1 = ctoken as JObject;
            this.DoProcessDataObject(ad, gen_args, result, data_param_1, fld_step_idx, store, drill_down: true);
          }
        }
      }
    }

    /// <summary>
    /// Runs every step in declaration order with parameters taken from the request. step_idx is
    /// 1-based here, unlike the 0-based write path. Each step's result sets are read into ds and
    /// merged into result before the next step starts.
    /// </summary>
    private void DoGetDataList(CAdapter ad, GenerateArgs gen_args, MergeDataList result)
    {
      List<JArray> ds = null;
      int step_idx = 1;

      foreach (AjaxCmdSettingsStep step in gen_args.ajax_cmd_settings.steps)
      {
        using (DbCommand cmd = ad.GetSharedDb2Interface().DbConn.CreateCommand())
        {
          cmd.Transaction = ad.GetSharedDbTrans2Interface().DbTrans;
          cmd.CommandType = CommandType.StoredProcedure;
          cmd.CommandText = step.sql_stm;
          Stopwatch watch = new Stopwatch();
          watch.Start();

          FillParam(ad, cmd, gen_args, step, step_idx);
          double perf_fill_param = watch.Elapsed.TotalMilliseconds;
          watch.Restart();

          // One list is reused across steps and cleared before each load. CreateDataStructure must
          // therefore finish with a step's sets before the next load.
          if (ds == null)
          {
            ds = new List<JArray>();
          }
          else
          {
            ds.Clear();
          }

          DoLoadDataFromDb(cmd, ds, ad, gen_args, step);

          double perf_exec = watch.Elapsed.TotalMilliseconds;
          watch.Restart();

          CreateDataStructure(gen_args, ds, result);

          double perf_create_struct = watch.Elapsed.TotalMilliseconds;
          Debug.WriteLine(String.Format("CmdDbRestApi.DoGetDataList() => step_idx={0} => fill_param_ms={1}, exec_ms={2}, create_struct_ms={3}", step_idx, perf_fill_param, perf_exec, perf_create_struct));
        }

        step_idx++;
      }
    }

    /// <summary>
    /// Turns every result set that has a schema into a JArray with one JObject per row. Sets
    /// without a schema are skipped, so list positions count only sets that return rows. Columns
    /// that are null, numeric zero, an empty guid or a string equal to CConst.EMPTY_GUID are left
    /// out, so a missing property means one of those values.
    /// </summary>
    public static void DoLoadDataFromDb(IDbCommand cmd, List<JArray> ds, CAdapter ad, GenerateArgs gen_args, AjaxCmdSettingsStep step)
    {
      using (IDataReader reader = cmd.ExecuteReader())
      {
        do
        {
          DataTable schemaTable = reader.GetSchemaTable();
          if (schemaTable != null)
          {
            JArray dt = new JArray();
            ds.Add(dt);
            while (reader.Read())
            {
              JObject dr = new JObject();
              string fld;
              object val;
              Type fld_type;
              for (int i = 0; i < reader.FieldCount; i++)
              {
                fld = reader.GetName(i);
                val = reader.GetValue(i);
                fld_type = reader.GetFieldType(i);

                // decoding
                if (gen_args != null)
                {
                  // Decoding runs before the type checks, so the type rules below are applied to
                  // the decoded value.
                  if (step.HasEncField() && OnDecodeParamvalue != null)
                  {
                    var setting = step.settings.Where(n => n.enc > 0 && n.fld_name.IsEqual(fld)).FirstOrDefault();
                    if(setting != null)
                    {
                      val = OnDecodeParamvalue(ad, gen_args, step, setting, val);
                    }
                  }
                }

                // force not to include the empty property into the object definition.
                if (val is DBNull)
                {
                  continue;
                }
                else if (fld_type == typeof(DateTime))
                {
                  dr[fld] = val.ToDate();
                }
                else if (fld_type == typeof(Int32) || fld_type == typeof(byte))
                {
                  int n = val.ToInt();
                  if (n == 0)
                  {
                    continue;
                  }
                  dr[fld] = n;
                }
                else if (fld_type == typeof(Int64))
                {
                  long n = val.ToLong();
                  if (n == 0)
                  {
                    continue;
                  }
                  dr[fld] = n;
                }
                else if (fld_type == typeof(decimal))
                {
                  decimal n = val.ToDbl();
                  if (n == 0)
                  {
                    continue;
                  }
                  dr[fld] = n;
                }
                else if (fld_type == typeof(Guid))
                {
                  Guid n = val.ToGuid();
                  if (n.IsEmpty())
                  {
                    continue;
                  }
                  dr[fld] = n;
                }
                else if (fld_type == typeof(bool))
                {
                  // Booleans are always written, so false is kept even though zero numbers are
                  // dropped.
                  dr[fld] = val.ToBool();
                }
                else if (fld_type == typeof(double))
                {
                  double n = (double)val.ToDbl();
                  if (n == 0)
                  {
                    continue;
                  }
                  dr[fld] = n;
                }
                else if (fld_type == typeof(float))
                {
                  float n = (float)val.ToDbl();
                  if (n == 0)
                  {
                    continue;
                  }
                  dr[fld] = n;
                }
                else if (fld_type == typeof(byte[]))
                {
                  dr[fld] = (byte[])val;
                }
                else
                {
                  string n = val.ToStr();
                  if (n == CConst.EMPTY_GUID)
                  {
                    continue;
                  }
                  dr[fld] = n;
                }
              }
              dt.Add(dr);
            }
          }
        }
        while (reader.NextResult());
      }
    }

    /// <summary>
    /// ajax_cmd.result_ds
    /// ajax_cmd_item => 
    ///   type1=data-header, data-item
    ///   type2=key exists (data-linking)
    /// param in the same order as result_ds
    /// </summary>
    public static void CreateDataStructure(GenerateArgs gen_args, List<JArray> ds0, MergeDataList result)
    {
      // One result set is stored under the single step's json_var_name, or else under the finalize
      // step's name, or else under "list0". With more sets, the first set is a header whose row i
      // describes set i+1. Each row gives json_var, an optional index_key and merge_fld, flat,
      // link_with_base and is_paging_enable settings.
      string table_name;
      string ref_master_tbl = String.Empty;
      string index_key;
      bool handled = false;

      string link_json_var = string.Empty; // the result param returned from previous operation.
      JToken ctoken;
      JArray master_tb;
      JObject header_row;
      DataLinkObject dataLink = null;
      List<int> skip_tb_idx = new List<int>();

      object dsCurr = null;

      string key = string.Empty;
      if (ds0.Count == 1)
      {
        if (gen_args.ajax_cmd_settings.steps.Count == 1)
        {
          var json_var = gen_args.ajax_cmd_settings.steps[0].json_var_name;
          if (json_var.IsNotEmpty())
          {
            key = json_var;
          }
        }
        else if(gen_args.ajax_cmd_settings.finalize_step_idx > 0)
        {
          var finalize_step = gen_args.ajax_cmd_settings.GetFinalizeStep();
          if(finalize_step != null && finalize_step.json_var_name.IsNotEmpty())
          {
            key = finalize_step.json_var_name;
          }
        }
        
        // Fallback, in case
        if (key.IsEmpty())
        {
          key = "list0";
        }

        result.ds[key] = ds0[0];
      }
      else if (ds0.Count > 1)
      {
        if (dataLink != null)
        {
          dataLink.Clear();
        }

        JArray header_tb = ds0[0];
        skip_tb_idx.Clear();
        for (int tb_idx = 0; tb_idx < header_tb.Count; tb_idx++)
        {
          // The skip list holds header rows that describe a row-count set already used by
          // ConvertToPagingCounter. Those rows are not processed again.
          if (skip_tb_idx.Where(sk => sk == tb_idx).Count() > 0)
            continue;

          header_row = header_tb[tb_idx] as JObject;
          table_name = header_row[FLD_JSON_VAR].ToStr();
          handled = false;

          index_key = null;
          if (header_row.TryGetValue(FLD_INDEX_KEY, out ctoken))
          {
            index_key = ctoken.ToStr();
          }

          // A merge_fld value is used only when it contains "=". It is parsed into a
          // DataLinkObject, and the described set is merged into earlier data instead of being
          // stored under its own name.
          if (header_row.TryGetValue(FLD_MERGE, out ctoken))
          {
            link_json_var = ctoken.ToStr();
            if (link_json_var.IsNotEmpty() && link_json_var.Contains("="))
            {
              if (dataLink == null)
              {
                dataLink = new DataLinkObject();
              }
              else
              {
                dataLink.Clear();
              }
              dataLink.Parse(link_json_var);

              // link_with_base decides if to link with the first element of set, or all elements in set
              bool link_with_base = (header_row[FLD_LINK_WITH_BASE].ToStr()).ToInt().ToBool();
              bool flattern = (header_row[FLD_FLAT].ToStr()).ToInt().ToBool();
              // The described set must exist. The merge target is dsCurr, the set stored by the
              // most recent unlinked header row. While dsCurr is still null, LinkData does
              // nothing.
              if (ds0.Count >= (tb_idx + 2))
              {
                master_tb = ds0[tb_idx + 1];
                // Header rows 0 and 1 always link with base and record their json_var as
                // ref_master_tbl. Later rows use that name to reach nested rows when
                // link_with_base is off.
                if (tb_idx < 2)
                {
                  LinkData(dsCurr, master_tb, dataLink, table_name, null, true, flattern);
                  ref_master_tbl = table_name;
                }
                else if ((tb_idx == 2 || link_with_base))
                {
                  LinkData(dsCurr, master_tb, dataLink, table_name, ref_master_tbl, link_with_base, flattern);
                }
                else
                {
                  LinkData(dsCurr, master_tb, dataLink, table_name, ref_master_tbl, link_with_base, flattern);
                }
              }

              // A linked set appears only inside the rows it was merged into. It is never added to
              // result.ds under its own name.
              handled = true;
            }
          }


          if (!handled)
          {
            ConvertToPagingCounter(result, header_row, table_name, tb_idx, ds0, skip_tb_idx, ref handled);
          }

          if (!handled)
          {
            // With index_key, the set becomes an object keyed by that column. It also becomes
            // dsCurr, so later links see the keyed form.
            if (index_key.IsNotEmpty())
            {
              dsCurr = ConvertToKeyFieldStructure(ds0[tb_idx + 1], index_key);
            }
            else
            {
              dsCurr = ds0[tb_idx + 1];
            }

            result.ds[table_name] = dsCurr;
          }
        }
      }
    }

    /// <summary>
    /// For an array master, each row is merged with the child set directly, or each element of
    /// row[prev_json_var] is when link_with_base is off. For an object master built by
    /// ConvertToKeyFieldStructure, each keyed entry is merged. Any other master, including null, is
    /// ignored.
    /// </summary>
    private static void LinkData(object master_tb, JArray child_tb, DataLinkObject link, string json_var, string prev_json_var, bool link_with_base, bool flattern)
    {
      JArray arr = master_tb as JArray;
      if (arr != null)
      {
        foreach (JToken row in arr)
        {
          // master_tb come as => [{};{};{}]...
          if (link_with_base)
          {
            link.MergeItems(row, child_tb, json_var, flattern);
          }
          else
          {
            foreach (JToken r0 in row[prev_json_var])
            {
              link.MergeItems(r0, child_tb, json_var, flattern);
            }
          }
        }
      }
      else
      {
        JObject root = master_tb as JObject;
        if (root != null)
        {
          // master_tb come as => {"key0"=>{};"key1"=>{};...}...
          string key;
          foreach (JProperty p0 in root.Properties())
          {
            key = p0.Name;
            if (link_with_base)
            {
              link.MergeItems(p0, key, root[key], child_tb, json_var, flattern);
            }
            else
            {
              link.MergeItems(root[key], child_tb, json_var, flattern);
            }
          }
        }
      }
    }

    /// <summary>
    /// When the header row has is_paging_enable set to true, set tb_idx+1 is stored under json_var.
    /// If a set follows it whose first row has rec_count, that value is stored under "rec_count"
    /// and header row tb_idx+1 is marked to be skipped. handle is set even when no count set
    /// follows.
    /// </summary>
    private static void ConvertToPagingCounter(MergeDataList result, JObject header_row, string json_var, int tb_idx, List<JArray> ds0, List<int> skip_tb, ref bool handle)
    {
      JToken ctoken = null;
      if (header_row.TryGetValue(FLD_IS_PAGING_ENABLE, out ctoken))
      {
        string is_paging_enable = ctoken.ToStr();
        if (is_paging_enable.IsTrue())
        {
          result.ds[json_var] = ds0[tb_idx + 1];
          // Example: sets [header, list, count] with header row 0 paging-enabled. ds["list"] gets
          // set 1, ds["rec_count"] gets count[0].rec_count, and header row 1 is skipped.
          if (ds0.Count >= tb_idx + 3)
          {
            JArray master_tb = ds0[tb_idx + 2];
            if (master_tb.Count > 0)
            {
              ctoken = null;
              JObject master_tb_0 = master_tb[0] as JObject;
              if (master_tb_0.TryGetValue(FLD_REC_COUNT, out ctoken))
              {
                result.ds[FLD_REC_COUNT] = ctoken.ToInt();
                skip_tb.Add(tb_idx + 1);
              }
            }
          }

          handle = true;
        }
      }
    }

    /// <summary>
    /// Each row is keyed by its key column, converted with ToStr, and the column is removed from
    /// the row itself. For example, [{"id":"a","n":1}] with key "id" gives {"a":{"n":1}}. When two
    /// rows share a key, the later row replaces the earlier one.
    /// </summary>
    public static JObject ConvertToKeyFieldStructure(JArray arr, string key)
    {
      JObject result = new JObject();
      string js_key;

      if (arr != null && arr.Count() > 0)
      {
        foreach (JObject row in arr)
        {
          js_key = row[key].ToStr();
          row.Remove(key);
          result[js_key] = row;
        }
      }
      return result;
    }

    /// <summary>
    /// Common task for check status
    /// </summary>
    private void CheckStatus(CommandRequestArgs args)
    {
      // The job is found by the id sent in the request. DONE and CRASH return their outcome and
      // remove the entry, so a second poll for the same id gets "Invalid process session". Earlier
      // states return only the status code.
      CAdapter ad = args.GetAdapter();

      RequestObject req = new RequestObject();
      req.param = args.Data["jsondata0"] as JObject;

      GenerateArgs gen_args = GetSess(req.id);
      if (gen_args == null)
      {
        args.result.msg = "Invalid process session";
      }
      else
      {
        int stat = gen_args.gen_status;

        if (stat == STATE_NONE)
        {
          args.result.data = new
          {
            status = stat
          };
          args.result.msg = "No process is running";
        }
        else if (stat == STATE_INIT)
        {
          args.result.data = new
          {
            status = STATE_INIT
          };
          args.result.msg = "ok";
        }
        else if (stat == STATE_RUNNING)
        {
          args.result.data = new
          {
            status = stat,
            msg = "Processing.."
          };
          args.result.msg = "ok";
        }
        else if (stat == STATE_DONE) // generation is completed..and ready to send
        {
          args.result.data = new
          {
            status = stat,
            result = gen_args.result.data
          };
          args.result.msg = gen_args.result.msg;
          RemoveSess(gen_args.req_sess_id);
        }
        else if (stat == STATE_CRASH)
        {
          args.result.data = new
          {
            status = stat
          };
          args.result.msg = gen_args.result.msg;
          RemoveSess(gen_args.req_sess_id);
        }
      }
    }

    /// <summary>
    /// (Data Access) Store Recorder (the temporary workspace/system variable) 
    /// </summary>
    private static void AppendSess(GenerateArgs a)
    {
      // The list is created lazily with a locked double check, and each add also takes the lock.
      // Entries leave only when CheckStatus reports a finished job.
      if (_sess_list == null)
      {
        lock (_sess_lock_obj)
        {
          if (_sess_list == null)
          {
            _sess_list = new List<GenerateArgs>();
          }
        }
      }

      CThreadFuncs.LockAndExecute(_sess_lock_obj, () =>
      {
        _sess_list.Add(a);
      });
    }

    private static GenerateArgs GetSess(Guid id)
    {
      GenerateArgs result = null;
      // The search runs under the same lock as the add and remove calls, because the thread pool
      // and request threads touch the list at the same time.
      CThreadFuncs.LockAndExecute(_sess_lock_obj, () =>
      {
        if (_sess_list != null) result = _sess_list.Where(n => n.req_sess_id.IsEqual(id)).FirstOrDefault();
      });
      return result;
    }

    private static void RemoveSess(Guid id)
    {
      CThreadFuncs.LockAndExecute(_sess_lock_obj, () =>
      {
        // Reached from CheckStatus only after GetSess found the entry, so the list already exists
        // on that path.
        GenerateArgs result = _sess_list.Where(n => n.req_sess_id.IsEqual(id)).FirstOrDefault();
        if (result != null)
        {
          _sess_list.Remove(result);
        }
      });
    }

    private static readonly object _sess_lock_obj = new object();
    private static List<GenerateArgs> _sess_list = null;

    /// <summary>
    /// Settings cache keyed by GetAjaxCmdKey. It is filled by GetAjaxCmd and emptied by
    /// ClearMapping.
    /// </summary>
    private static Dictionary<string, AjaxCmdSettings> _ajax_cmd_dict;

    private static readonly object _ajax_cmd_lock_obj = new object();

    /// <summary>
    /// Marks the session-variable list as loaded. It is volatile because CopySysSessInfo's wait
    /// loop reads it without taking the lock.
    /// </summary>
    private static volatile bool _ajax_cmd_sess_ready = false;
    private static readonly object _ajax_cmd_sess_lock = new object();

    private static string GetAjaxCmdKey(string code, string axn)
    {
      // For example, code "orders" and axn "get" give "orders+get". The same form is used for the
      // settings cache and the result cache.
      return code + "+" + axn;
    }

    /// <summary>
    /// The dictionary is created lazily. The lookup takes the lock, but a database load on a miss
    /// runs outside it, so two concurrent misses may both load, and the later store wins. Load
    /// failures are logged and the method returns null. A hit or load returns a new instance
    /// sharing the cached settings object.
    /// </summary>
    private static CommandMapping GetAjaxCmd(string code, string axn, string current_uid, string url)
    {
      if (_ajax_cmd_dict == null)
      {
        lock (_ajax_cmd_lock_obj)
        {
          if (_ajax_cmd_dict == null)
          {
            _ajax_cmd_dict = new Dictionary<string, AjaxCmdSettings>();
          }
        }
      }

      AjaxCmdSettings a_result = null;
      string key = GetAjaxCmdKey(code, axn);
      CThreadFuncs.LockAndExecute(_ajax_cmd_lock_obj, () =>
      {
        _ajax_cmd_dict.TryGetValue(key, out a_result);
      });

      if (a_result == null)
      {
        try
        {
          using (CAdapter ad = new CAdapter())
          {
            // Only settings marked in use are loaded. An empty result leaves a_result null, and
            // nothing is cached for that key, so the next call queries the database again.
            DataSet ds = AjaxCmdSettings.GetData(ad, current_uid, code, axn, url, is_in_use: 1);
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
              a_result = new AjaxCmdSettings();
              a_result.Parse(ds);
              CThreadFuncs.LockAndExecute(_ajax_cmd_lock_obj, () =>
              {
                _ajax_cmd_dict[key] = a_result;
              });
            }
          }
        }
        catch (Exception ex)
        {
          CLogEx.AppendError(ex);
        }
      }

      if (a_result != null)
      {
        CmdDbRestApi m_result = new CmdDbRestApi();
        m_result.code = code;
        m_result._ajax_cmd_settings = a_result;
        return m_result;
      }
      else
        return null;
    }

    public static void ClearMapping()
    {
      // Clearing affects only later lookups. Instances already built keep the settings object they
      // hold.
      if (_ajax_cmd_dict != null)
      {
        CThreadFuncs.LockAndExecute(_ajax_cmd_lock_obj, () =>
        {
          _ajax_cmd_dict.Clear();
        });
      }

      // Resetting both the list and the ready flag makes the next CopySysSessInfo call reload the
      // session-variable definitions from pr_ajax_cmd_sess.
      CThreadFuncs.LockAndExecute(_ajax_cmd_sess_lock, () =>
      {
        _ajax_cmd_sess_ready = false;
        _ajax_cmd_sess_list = null;
      });
    }

    public static Dictionary<string, AjaxCmdSettings> GetMapping()
    {
      // Returns the cache dictionary itself. Callers read it without taking the cache lock.
      return _ajax_cmd_dict;
    }

    private static List<AjaxCmdSess> _ajax_cmd_sess_list = null;
    /// <summary>
    /// Loads the list of session-variable definitions once through pr_ajax_cmd_sess. It then copies
    /// each named value from the current HTTP session into gen_args.sess_val, where SetParamValue
    /// uses them for empty parameters.
    /// </summary>
    public static void CopySysSessInfo(GenerateArgs gen_args)
    {
      if (_ajax_cmd_sess_list == null)
      {
        CThreadFuncs.LockAndExecute(_ajax_cmd_sess_lock, () =>
        {
          if (_ajax_cmd_sess_list == null)
          {
            // published only once loaded, so a failed load is tried again by the next caller
            var sess_list = new List<AjaxCmdSess>();
            using (CAdapter ad = new CAdapter())
            {
              DataTable dt = ad.GetTable("exec pr_ajax_cmd_sess");
              if (dt.IsNotEmpty())
              {
                foreach (DataRow r0 in dt.Rows)
                {
                  sess_list.Add(new AjaxCmdSess()
                  {
                    group_code = r0["group_code"].ToStr(),
                    sess_name = r0["sess_name"].ToStr(),
                    data_type = r0["data_type"].ToStr()
                  });
                }
              }
            }
            // The list is published before the ready flag, and both are set only after the whole
            // load has finished.
            _ajax_cmd_sess_list = sess_list;
            _ajax_cmd_sess_ready = true;
          }
        });
      }

      // A caller that sees the list already assigned skips the lock, so it waits here until the
      // flag confirms the load is complete.
      while (!_ajax_cmd_sess_ready)
      {
        CThreadFuncs.SleepAWhile();
      }

      // Without an HTTP context or session nothing is copied, which is the case for thread-pool
      // work. sess_val then keeps its earlier contents.
      if (HttpContext.Current != null && HttpContext.Current.Session != null)
      {
        foreach (AjaxCmdSess obj in _ajax_cmd_sess_list)
        {
          gen_args.sess_val[obj.sess_name] = CFuncs.SessParamToObject(obj.sess_name);
        }
      }
    }
  }
}
