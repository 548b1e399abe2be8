/*
 * Turns the result sets of the pr_ajax_cmd_settings stored procedure into an in-memory description
 * of one ajax command: its flags, its ordered SQL steps with their parameters, notifications,
 * workflow actions and per-step extra settings. GetData runs the procedure, and Parse then reads
 * the returned tables by position, filling the steps list first so that later tables can attach to
 * steps by step id. DataLinkObject is a separate helper that nests JSON rows of one result table
 * under the matching rows of another, using source=target field pairs.
 */
using Celestial.Common;
using Celestial.DB.DataLib;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace ajaxLib.QueryService.DbRestApi {
  /// <summary>
  /// Holds the settings of a single command; every member is filled only through Parse, so an
  /// instance read before Parse keeps the constructor defaults.
  /// </summary>
  public class AjaxCmdSettings {
    #region fields
    public Guid ajax_cmd_id { get; private set; }
    public string cmd_code { get; private set; }
    public string axn { get; private set; }
    public int run_async { get; private set; }
    public int require_sess { get; private set; }
    public int handling_incoming_data { get; private set; }
    public int skip_using_db_tx { get; private set; }
    public int cache_data { get; private set; }
    public int module_id { get; private set; }
    public bool get_override { get; private set; }
    public List<AjaxCmdSettingsStep> steps { get; private set; }
    public List<AjaxCmdSettingsNotif> notif { get; private set; }
    public List<AjaxCmdSettingsWorkflow> workflow { get; private set; }
    /// <summary>
    /// Holds the seq value, not the list position, of the step flagged as finalize step; -1 means
    /// none was flagged.
    /// </summary>
    public int finalize_step_idx { get; private set; }
    #endregion

    public AjaxCmdSettings() {
      finalize_step_idx = -1;
      steps = new List<AjaxCmdSettingsStep>();
    }

    #region settings
    /// <summary>
    /// Tables are read by position (0 command, 1 steps, 2 step params, 3 notifications, 4 workflow,
    /// 5 extra settings), so a shorter DataSet leaves the later members at their defaults, e.g.
    /// with 2 tables notif and workflow stay null and every step's param stays null. The order
    /// matters: tables 2 and 5 look up the steps built from table 1.
    /// </summary>
    public void Parse(DataSet ds) {
      int tb_count = ds.Tables.Count;
      if (tb_count > 0) {
        DoParse_cmd_setting(ds);
      }
      if (tb_count > 1) {
        DoParse_step(ds);
      }
      if (tb_count > 2) {
        DoParse_step_param(ds);
      }
      if (tb_count > 3) {
        DoParse_notif(ds);
      }
      if (tb_count > 4) {
        DoParse_workflow(ds);
      }
      if (tb_count > 5) {
        DoParse_extra_setting(ds);
      }
    }
    /// <summary>
    /// Only the first row is used; an empty table leaves every field at its default.
    /// </summary>
    private void DoParse_cmd_setting(DataSet ds) {
      DataTable tb = ds.Tables[0];
      if (tb.Rows.Count > 0) {
        DataRow row = tb.Rows[0];
        ajax_cmd_id = row["ajax_cmd_id"].ToGuid();
        cmd_code = row["cmd_code"].ToStr();
        axn = row["cmd_axn"].ToStr();
        run_async = row["run_async"].ToInt();
        require_sess = row["require_sess"].ToInt();
        handling_incoming_data = row["handling_incoming_data"].ToInt();
        skip_using_db_tx = row["skip_using_db_tx"].ToInt();
        cache_data = row["cache_data"].ToInt();
        module_id = row["module_id"].ToInt();
        // Incoming-data commands are never cached: a nonzero handling_incoming_data forces
        // cache_data to 0 whatever the row says.
        if (handling_incoming_data != 0) {
          cache_data = 0;
        }
        // get_override is optional in the result set and stays false when the column is absent.
        if (row.IsFieldExist("get_override")) {
          get_override = row["get_override"].ToBool();
        }
      }
    }
    private void DoParse_step(DataSet ds) {
      DataTable tb = ds.Tables[1];
      AjaxCmdSettingsStep s;
      foreach (DataRow row in tb.Rows) {
        s = steps.Add();
        s.step_id = row["ajax_cmd_step_id"].ToGuid();
        s.seq = row["seq"].ToInt();
        s.sql_stm = row["sql_stm"].ToStr();
        s.return_msg = row["return_msg"].ToInt();
        s.is_finalize_step = row["is_finalize_step"].ToInt();
        // If several rows are flagged as finalize step, the last one read sets finalize_step_idx.
        if (s.is_finalize_step == 1) {
          finalize_step_idx = s.seq;
        }

        if (row.IsFieldExist("json_var_name")) {
          s.json_var_name = row["json_var_name"].ToStr();
        }
      }
    }
    /// <summary>
    /// Params are matched to steps by ajax_cmd_step_id; a step with no matching rows gets an empty
    /// param list.
    /// </summary>
    private void DoParse_step_param(DataSet ds) {
      DataTable tb = ds.Tables[2];
      AjaxCmdSettingsStepParam p;
      bool? has_enc_column = null;
      foreach (AjaxCmdSettingsStep s in steps) {
        DataRow[] parms = tb.Select("ajax_cmd_step_id={0}".FormatString(s.step_id.ToSql()));
        if (parms != null) {
          s.param = new List<AjaxCmdSettingsStepParam>();
          foreach (DataRow row in parms) {
            p = s.param.Add();
            p.seq = row["seq"].ToInt();
            p.caller_param_name = row["caller_param_name"].ToStr();
            p.param_name = row["param_name"].ToStr();
            p.data_type = row["data_type"].ToStr();
            if (!row.IsNull("def_value")) {
              p.def_value = row["def_value"].ToStr();
            }
            p.is_out_param = row["is_out_param"].ToInt();
            p.out_param_name = row["out_param_name"].ToStr();
            p.get_value_from_prev_step = row["get_value_from_prev_step"].ToInt();
            // Whether the optional enc column exists is checked on the first param row only and
            // reused for all following rows, since every row shares the table's schema.
            if (has_enc_column.HasValue.IsFalse()) {
              has_enc_column = row.IsFieldExist("enc");
            }
            if (has_enc_column.Value) {
              p.enc = row["enc"].ToInt();
            }
          }
        }
      }
    }

    private void DoParse_notif(DataSet ds) {
      notif = new List<AjaxCmdSettingsNotif>();
      DataTable tb_notif = ds.Tables[3];
      if (tb_notif.Rows.Count > 0) {
        AjaxCmdSettingsNotif n;
        foreach (DataRow row in tb_notif.Rows) {
          n = notif.Add();
          n.notif_code = row["notif_code"].ToStr();
          n.step_seq = row["step_seq"].ToInt();
          // Maps the columns id_fld1..id_fld5 to array slots 0..4, e.g. i = 0 reads column
          // "id_fld1"; the array length of 5 comes from the AjaxCmdSettingsNotif constructor.
          for (int i = 0; i < n.id_fld.Length; i++) {
            n.id_fld[i] = row["id_fld" + (i + 1).ToStr()].ToStr();
          }
        }
      }
    }
    private void DoParse_workflow(DataSet ds) {
      workflow = new List<AjaxCmdSettingsWorkflow>();
      DataTable tb = ds.Tables[4];
      if (tb.Rows.Count > 0) {
        AjaxCmdSettingsWorkflow w;
        foreach (DataRow row in tb.Rows) {
          w = workflow.Add();
          for (int i = 0; i < w.id_fld.Length; i++) {
            w.id_fld[i] = row["id_fld" + (i + 1).ToStr()].ToStr();
          }
          w.axn = row["axn"].ToStr();
        }
      }
    }
    /// <summary>
    /// Rows are attached to the step with the same ajax_cmd_step_id; the looked-up step is kept
    /// while consecutive rows carry the same id, so rows sorted by step need one lookup per step.
    /// Rows whose step id matches no parsed step are skipped.
    /// </summary>
    private void DoParse_extra_setting(DataSet ds) {
      Guid step_id = Guid.Empty;
      AjaxCmdSettingsStep stp = null;
      DataTable tb = ds.Tables[5];
      if (tb.Rows.Count > 0) {
        foreach (DataRow row in tb.Rows) {
          Guid row_step_id = row["ajax_cmd_step_id"].ToGuid();
          if (stp == null || row_step_id.IsNotEqual(step_id)) {
            step_id = row_step_id;
            stp = steps.Where(n => n.step_id.IsEqual(step_id)).FirstOrDefault();
            if (stp == null) {
              step_id = Guid.Empty;
              continue;
            }
          }
          // settings stays null for steps that get no extra-setting rows, which HasEncField treats
          // as having no encrypted field.
          if (stp.settings == null) {
            stp.settings = new List<AjaxCmdSettingsStepSettings>();
          }
          AjaxCmdSettingsStepSettings st = stp.settings.Add();
          st.setting_group = row["setting_group"].ToStr();
          st.fld_name = row["fld_name"].ToStr();
          st.enc = row["enc"].ToInt();
        }
      }
    }
    #endregion

    /// <summary>
    /// Looks the step up by seq, so it returns null when nothing was flagged or no step carries
    /// that seq.
    /// </summary>
    public AjaxCmdSettingsStep GetFinalizeStep() {
      if (finalize_step_idx < 0) {
        return null;
      }
      return steps.Where(n => n.seq == finalize_step_idx).FirstOrDefault();
    }

    #region DB
    /// <summary>
    /// Builds the stored-procedure command, runs it through the adapter and disposes the command
    /// once the DataSet is returned; the result is meant to be passed to Parse.
    /// </summary>
    public static DataSet GetData(CAdapter ad, string current_uid, string cmd_code, string axn, string url, int is_in_use = 1, string cmd_group = null) {
      using (DbCommand cmd = pr_ajax_cmd_settings(ad, current_uid, cmd_code, axn, is_in_use, url, cmd_group)) {
        return ad.GetDataSet(cmd);
      }
    }
    private static DbCommand CreateCmd_pr_ajax_cmd_settings(CAdapter ad) {
      // The command is created on the adapter's shared connection and enlisted in its shared
      // transaction, so the read sees uncommitted work of that transaction.
      DbCommand cmd = ad.GetSharedDb2Interface().DbConn.CreateCommand();
      cmd.Transaction = ad.GetSharedDbTrans2Interface().DbTrans;
      cmd.CommandType = CommandType.StoredProcedure;
      cmd.CommandText = "pr_ajax_cmd_settings";
      cmd.AddParam_String("current_uid", 255);
      cmd.AddParam_String("cmd_code", 50);
      cmd.AddParam_String("cmd_axn", 50);
      cmd.AddParam_Int32("is_in_use");
      cmd.AddParam_String("url", 255);
      cmd.AddParam_String("cmd_group", 50);
      return cmd;
    }
    /// <summary>
    /// Every argument goes through ToDbValue before being assigned, so null strings such as the
    /// default cmd_group are handled by that conversion.
    /// </summary>
    private static DbCommand pr_ajax_cmd_settings(CAdapter ad, string current_uid, string cmd_code, string cmd_axn, int is_in_use, string url, string cmd_group) {
      DbCommand cmd = CreateCmd_pr_ajax_cmd_settings(ad);
      cmd.Parameters["@current_uid"].Value = current_uid.ToDbValue();
      cmd.Parameters["@cmd_code"].Value = cmd_code.ToDbValue();
      cmd.Parameters["@cmd_axn"].Value = cmd_axn.ToDbValue();
      cmd.Parameters["@is_in_use"].Value = is_in_use.ToDbValue();
      cmd.Parameters["@url"].Value = url.ToDbValue();
      cmd.Parameters["@cmd_group"].Value = cmd_group.ToDbValue();
      return cmd;
    }
    #endregion
  }

  #region public objects in config
  public class AjaxCmdSettingsNotif {
    public string notif_code { get; set; }
    public int step_seq { get; set; }
    /// <summary>
    /// Fixed at five slots by the constructor, matching the five id_fld columns read in
    /// DoParse_notif.
    /// </summary>
    public string[] id_fld { get; private set; }

    public AjaxCmdSettingsNotif() {
      id_fld = new string[5];
    }
  }
  public class AjaxCmdSettingsStep {
    public Guid step_id { get; set; }
    public int seq { get; set; }
    public string sql_stm { get; set; }
    public int return_msg { get; set; }
    public int is_finalize_step { get; set; }
    public List<AjaxCmdSettingsStepParam> param { get; set; }
    public string json_var_name { get; set; }
    public List<AjaxCmdSettingsStepSettings> settings { get; set; }
    #region misc
    private bool? _has_enc_fld = null;
    /// <summary>
    /// Computed on the first call and cached, so settings added to this step afterwards do not
    /// change the answer. True when any setting has enc greater than 0.
    /// </summary>
    public bool HasEncField() {
      if (_has_enc_fld.HasValue) {
        return _has_enc_fld.Value;
      }
      if (settings == null || settings.Count == 0) {
        _has_enc_fld = false;
      }
      else {
        AjaxCmdSettingsStepSettings s = settings.Where(n => n.enc > 0).FirstOrDefault();
        _has_enc_fld = s != null;
      }
      return _has_enc_fld.Value;
    }
    #endregion
  }
  public class AjaxCmdSettingsStepParam {
    public int seq { get; set; }
    public string param_name { get; set; }
    public string caller_param_name { get; set; }
    public string data_type { get; set; }
    public string display_text { get; set; }
    public int is_compulsory { get; set; }
    public string def_value { get; set; }
    public int is_out_param { get; set; }
    public string out_param_name { get; set; }
    public int get_value_from_prev_step { get; set; }
    public int enc { get; set; }
  }
  public class AjaxCmdSettingsStepSettings {
    public string setting_group { get; set; }
    public string fld_name { get; set; }
    public int enc { get; set; }
  }
  public class AjaxCmdSettingsWorkflow {
    public string[] id_fld { get; private set; }
    public string axn { get; set; }

    public AjaxCmdSettingsWorkflow() {
      id_fld = new string[5];
    }
  }
  /// <summary>
  /// Links rows of a child JSON array to a master row: each cond entry pairs a master field with a
  /// child field, and matching child rows are moved under the master row.
  /// </summary>
  public class DataLinkObject {
    /// <summary>
    /// Each condition string is in format: source_fld=target_fld
    /// </summary>
    public List<string[]> cond { get; private set; }
    public List<string> master_val { get; set; }

    public void Clear() {
      if (cond != null) {
        cond.Clear();
      }
      if (master_val != null) {
        master_val.Clear();
      }
    }

    /// <summary>
    /// Splits "a=b,c=d" into cond entries ["a","b"] and ["c","d"]; repeated calls append to the
    /// existing list rather than replacing it.
    /// </summary>
    public void Parse(string s) {
      string[] arrSplit = s.Split(',');
      if (cond == null) {
        cond = new List<string[]>();
      }
      string[] tmp;
      foreach (string cond_fld in arrSplit) {
        tmp = cond_fld.Split('=');
        cond.Add(tmp);
      }
    }
    /// <summary>
    /// Reads, for each cond entry, the master row's value of the source field (entry [0]), so
    /// master_val[j] lines up with cond[j].
    /// </summary>
    public void ReadMasterValue(Newtonsoft.Json.Linq.JToken master_row) {
      if (master_val == null) {
        master_val = new List<string>();
      }
      else {
        master_val.Clear();
      }
      foreach (string[] cond_flds in cond) {
        master_val.Add(master_row[cond_flds[0]].ToStr());
      }
    }
    /// <summary>
    /// A child row matches when, for every cond entry j, the string of its target field (entry [1])
    /// equals master_val[j]. Matches are removed from next_tb and returned, so a child row can be
    /// attached to one master only and later calls see a smaller array.
    /// </summary>
    public List<Newtonsoft.Json.Linq.JToken> GetMathes(Newtonsoft.Json.Linq.JArray next_tb) {
      if (cond == null && master_val == null) {
        return null;
      }

      string val;
      List<Newtonsoft.Json.Linq.JToken> remove_jts = new List<Newtonsoft.Json.Linq.JToken>();
      List<int> remove_ids = new List<int>();
      Newtonsoft.Json.Linq.JToken jt;
      bool match;
      for (int i = 0; i < next_tb.Count; i++) {
        jt = next_tb[i];
        match = true;
        for (int j = 0; j < cond.Count; j++) {
          string[] arr = cond[j];
          val = jt[arr[1]].ToString();
          if (val.IsNotEqual(master_val[j])) {
            match = false;
            break;
          }
        }
        if (match) {
          remove_jts.Add(jt);
          remove_ids.Add(i);
        }
      }

      int rm_count = remove_ids.Count;
      // Removing from the highest index down keeps the stored indices valid; e.g. removing 1 then
      // 3 in ascending order would shift the row at 3 to 2 first.
      for (int i = rm_count - 1; i >= 0; i--) {
        next_tb.RemoveAt(remove_ids[i]);
      }
      return remove_jts;
    }
    /// <summary>
    /// Drops the child-side link fields so the nested rows do not repeat the key already on the
    /// master row.
    /// </summary>
    public void RemoveLinkFld(Newtonsoft.Json.Linq.JToken jt) {
      Newtonsoft.Json.Linq.JObject jo = jt as Newtonsoft.Json.Linq.JObject;
      foreach (string[] cond_flds in cond) {
        jo.Remove(cond_flds[1]);
      }
    }

    /// <summary>
    /// With flattern the master gets only the first match as an object, or null when there is none;
    /// otherwise it gets an array of all matches, possibly empty.
    /// </summary>
    public void MergeItems(Newtonsoft.Json.Linq.JToken master_row, Newtonsoft.Json.Linq.JArray next_tb, string json_var, bool flattern) {
      ReadMasterValue(master_row);
      List<Newtonsoft.Json.Linq.JToken> matches = GetMathes(next_tb);
      Newtonsoft.Json.Linq.JArray outRows = new Newtonsoft.Json.Linq.JArray();
      foreach (Newtonsoft.Json.Linq.JToken jt in matches) {
        RemoveLinkFld(jt);
        outRows.Add(jt);
      }
      if (flattern) {
        if (outRows.Count > 0) {
          master_row[json_var] = outRows[0] as Newtonsoft.Json.Linq.JObject;
        }
        else {
          master_row[json_var] = null;
        }
      }
      else {
        master_row[json_var] = outRows;
      }
    }
    /// <summary>
    /// Supplies the single master value directly instead of reading it from master_row, so it is
    /// compared with the target field of the first cond entry.
    /// </summary>
    public void MergeItems(Newtonsoft.Json.Linq.JProperty master_fld, string master_val, Newtonsoft.Json.Linq.JToken master_row, Newtonsoft.Json.Linq.JArray next_tb, string json_var, bool flattern) {
      if (this.master_val == null) {
        this.master_val = new List<string>();
      } else {
        this.master_val.Clear();
      }
      this.master_val.Add(master_val);

      List<Newtonsoft.Json.Linq.JToken> matches = GetMathes(next_tb);
      Newtonsoft.Json.Linq.JArray outRows = new Newtonsoft.Json.Linq.JArray();
      foreach (Newtonsoft.Json.Linq.JToken jt in matches) {
        RemoveLinkFld(jt);
        outRows.Add(jt);
      }
      if (flattern) {
        if (outRows.Count > 0) {
          master_row[json_var] = outRows[0] as Newtonsoft.Json.Linq.JObject;
        }
        else {
          master_row[json_var] = null;
        }
      }
      else {
        master_row[json_var] = outRows;
      }
    }
  }
  #endregion
}
