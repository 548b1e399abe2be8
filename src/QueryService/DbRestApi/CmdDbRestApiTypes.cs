/*
 * Carries the per-request state of a command run: GenerateArgs bundles the request, the parsed
 * command settings, session values and the result, while MergeDataList gathers step outputs into
 * one response object. In array mode GetOutParamStore keeps one entry per data line and one object
 * per step inside it, optionally subdivided into item_line slots; MergeResult then picks the
 * response shape. RequestObject exposes the request's JSON parameters and ResultObject pairs a
 * message with data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Celestial;
using Celestial.DB;
using Celestial.DB.DataLib;
using Celestial.Common;
using System.Data.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace ajaxLib.QueryService.DbRestApi {
  public class GenerateArgs {
    private Dictionary<string, object> _sess_val;

    /// <summary>
    /// start_time is set before the session values are copied, and the copy goes to
    /// CmdDbRestApi.CopySysSessInfo with this instance.
    /// </summary>
    public GenerateArgs() {
      start_time = DateTime.Now;      
      CmdDbRestApi.CopySysSessInfo(this);
    }
    public RequestObject request { get; set; }
    public AjaxCmdSettings ajax_cmd_settings { get; set; }
    /// <summary>
    /// These properties live in sess_val, so reading one whose key was never set throws
    /// KeyNotFoundException from the dictionary indexer.
    /// </summary>
    public Guid sess_id { get { return sess_val["sess_id"].ToGuid(); } set { sess_val["sess_id"] = value; } }
    public string current_uid { get { return sess_val["current_uid"].ToStr(); } set { sess_val["current_uid"] = value; } }
    public string url { get { return sess_val["url"].ToStr(); } set { sess_val["url"] = value; } }
    public Guid req_sess_id { get { return sess_val["req_sess_id"].ToGuid(); } set { sess_val["req_sess_id"] = value; } }
    public string user_agent { get { return sess_val["user_agent"].ToStr(); } set { sess_val["user_agent"] = value; } }
    public string user_host { get { return sess_val["user_host"].ToStr(); } set { sess_val["user_host"] = value; } }

    public Dictionary<string, object> sess_val { get { if (_sess_val == null) { _sess_val = new Dictionary<string, object>(); } return _sess_val; } }

    public int gen_status { get; set; }
    public ResultObject result { get; set; }
    public DateTime start_time { get; private set; }
    /// <summary>
    /// index (0 base) of the data line, which this call is executed for
    /// </summary>
    public int data_line_idx { get; set; }
  }
  public class MergeDataList {
    private Dictionary<string, object> _ds;
    public Dictionary<string, object> ds {
      get {
        if (_ds == null) {
          _ds = new Dictionary<string, object>();
        }
        return _ds;
      }
    }
    public object out_param { get; set; }
    public bool out_param_is_array { get; set; }
    public bool append_out_param_as_array { get; set; }
   
    /// <summary>
    /// Returns the JObject that a step writes its output parameters into. In array mode out_param
    /// is a JArray of lines shaped {data_idx, result:[{step_idx,...}], modified_on, modified_by}; a
    /// step that already has an object for the current data line gets that object back, otherwise a
    /// new one is added to the line, creating the line if needed. In single mode all steps share
    /// one JObject.
    /// </summary>
    public JObject GetOutParamStore(GenerateArgs gen_args, int step_idx, Dictionary<string, object> rt_val0) {
      JObject jo0;
      if (out_param_is_array) {
        JArray rst;
        if (out_param == null) {
          rst = new JArray();
          out_param = rst;
        }
        else {
          rst = out_param as JArray;
        }
        // find the result array of the current gen_args.data_line_idx:        
        JArray jarr = null;
        if (rst.Count > 0) {
          foreach (JToken n in rst) {
            JObject o0 = n as JObject;
            if (o0 != null) {
              int data_idx = o0["data_idx"].ToInt();
              if (data_idx == gen_args.data_line_idx) {
                JArray o_rst = o0["result"] as JArray;
                if (o_rst != null) {
                  foreach (JToken n0 in o_rst) {
                    jo0 = n0 as JObject;
                    if (jo0 != null) {
                      int step_idx0 = jo0["step_idx"].ToInt();
                      if (step_idx0 == step_idx) {
                        // reused, and still wrapped in its item line below
                        goto store_found;
                      }
                    }
                  }
                  jarr = o_rst;
                }
              }
            }
          }
        }

        // start to create new line-item, unless the data line has one: then the step joins its result array
        jo0 = new JObject();
        jo0["step_idx"] = step_idx;
        if (jarr == null) {
          JObject jo_new_line = new JObject();
          jo_new_line["data_idx"] = gen_args.data_line_idx;
          rst.Add(jo_new_line);
          jarr = new JArray();
          jo_new_line["result"] = jarr;
          jo_new_line["modified_on"] = DateTime.Now;
          jo_new_line["modified_by"] = gen_args.current_uid;
        }
        jarr.Add(jo0);
      }
      else {
        // the default return object is single JSON
        if (out_param == null) {
          jo0 = new JObject();
          out_param = jo0;
        }
        else {
          jo0 = out_param as JObject;
        }
      }

      // Example: with no item_line yet and seq 3, three empty objects are added and the third
      // (index 2) is returned; with an existing item_line of 1 object and seq 3, objects are added
      // until it holds 3 and the last one is returned.
      store_found:
      if (append_out_param_as_array && rt_val0 != null) {
        // in this case, the out-param will be wrapped in a data scheme of {item_line:{<out-param> [,<out-param> ...}}
        JToken j;
        JArray arrItemLine;
        if (jo0.TryGetValue("item_line", out j)) {
          arrItemLine = j as JArray;
          // locate the output by step index, fit the dynamically data-size
          int line_idx = rt_val0[CmdDbRestApi.FLD_SEQ].ToInt() - 1;
          if (line_idx < arrItemLine.Count) {
            jo0 = arrItemLine[line_idx] as JObject;
          } else {
            while (arrItemLine.Count <= line_idx) {
              jo0 = new JObject();
              arrItemLine.Add(jo0);
            }
          }
        } else {          
          arrItemLine = new JArray();
          jo0["item_line"] = arrItemLine;
          // the output takes the slot of its seq, as above
          do {
            jo0 = new JObject();
            arrItemLine.Add(jo0);
          } while (arrItemLine.Count < rt_val0[CmdDbRestApi.FLD_SEQ].ToInt());
        }
      }      

      return jo0;
    }
    /// <summary>
    /// Shapes the response: out_param alone when there are no datasets, {r0, ds} when both exist,
    /// the bare value when the only dataset is named "list0", the whole dictionary otherwise, and
    /// null when nothing was collected.
    /// </summary>
    public object MergeResult() {
      int ds_count = 0;
      if (_ds != null) {
        ds_count = _ds.Count;
      }
      if (out_param != null) {
        if (ds_count == 0) {
          // if this is a single param, return it as the single param
          return out_param;
        }
        else {          
          return new { r0 = out_param, ds = _ds };
        }
      } else if (ds_count > 0) {
        if (ds_count == 1) {
          KeyValuePair<string, object> kv = _ds.First();
          if (kv.Key.IsEqual("list0")) {
            return kv.Value;
          }
        }
        return _ds;
      }
      return null;
    }
  }
  public class RequestObject {
    private Guid _id;

    public JObject param { get; set; }
    /// <summary>
    /// Parsed lazily from param["id"] and cached once non-empty; an id that converts to an empty
    /// Guid is parsed again on every read.
    /// </summary>
    public Guid id {
      get {
        if (_id.IsEmpty()) {
          string s = param["id"].ToStr();
          _id = s.ToGuid();
        }
        return _id;
      }
    }
    /// <summary>
    /// Returns null when "data" is missing or is not a JSON object.
    /// </summary>
    public JObject GetDataParam() {
      JToken token;
      param.TryGetValue("data", out token);
      return token as JObject;
    }
  }
  public class ResultObject {
    public string msg { get; set; }
    public object data { get; set; }
  }
}
