/*
 * Dispatches a request to a CommandMapping chosen by the request's code. The code is matched
 * case-insensitively, first in one global list and then in per-service lists keyed by service
 * code, and the global list and the service lists have separate locks. Each lookup returns a fresh
 * copy of the registered mapping. Execute drives that copy through Init, the security check,
 * ExtractArgs, BeforeExec, Execute and AfterExec, and returns the CommandResponse held by the
 * request args.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Celestial.Threading;
using Celestial.Common;
using System.Data;

namespace ajaxLib
{
    /// <summary>
    /// handles the request to server for single record or multiple records.
    /// </summary>
    public class CommandHandler
    {
        private static List<CommandMapping> _code_map = new List<CommandMapping>();
        private static object _mapping_lock_obj = new object();

        /// <summary>
        /// Per-service mappings keyed by service code; each list is registered once by
        /// InitMappingV2 and guarded by _mappingV2_lock_obj.
        /// </summary>
        private static Dictionary<string, List<CommandMapping>> _code_mapV2 = new Dictionary<string, List<CommandMapping>>();
        private static object _mappingV2_lock_obj = new object();


        public static CommandResponse Execute(HttpContext context, IDbConnection cn)
        {
            CommandRequestArgs args = new CommandRequestArgs(context, cn);
            CommandMapping map = GetMapItem(args.code);
            if (map != null)
            {
                // Init runs before the security check, so it may prepare whatever
                // SecurityCheckpoint needs; ExtractArgs and the later steps run only once the
                // check passes.
                map.Init(args);
                if (map.SecurityCheckpoint(args) == true)
                {
                    map.ExtractArgs(args);
                    map.BeforeExec(args, null);
                    map.Execute(args);
                    map.AfterExec(args);
                }
                else
                {
                    // A denied request is not an exception: the response comes back normally with
                    // msg set to "access_deny" and nothing executed.
                    args.result.msg = "access_deny";
                }
            }
            else
            {
                throw new Exception(string.Format("cannot find the query mapping. Query parameter: 'code'='{0}'", args.code));
            }
            return args.result;
        }        


        public static List<CommandMapping> GetMapping()
        {
            return _code_map;
        }

        public static Dictionary<string, List<CommandMapping>> GetMappingV2()
        {
            return _code_mapV2;
        }

        public static void ClearMapping()
        {
            lock (_mapping_lock_obj)
            {
                _code_map.Clear();
            }
            lock (_mappingV2_lock_obj)
            {
                if (_code_mapV2 != null)
                {
                    _code_mapV2.Clear();
                }
            }

            // Also clears the mappings held by QueryService.CmdDbRestApi, so one call resets both
            // lists here and that registry too.
            QueryService.CmdDbRestApi.ClearMapping();
        }

        public static void InitMapping(Action<List<CommandMapping>> initCallback)
        {
            // The callback runs only while the list is empty; if it adds nothing, the next call
            // runs it again.
            if (_code_map.Count == 0)
            {
                lock (_mapping_lock_obj)
                {
                    if (_code_map.Count == 0)
                    {
                        initCallback(_code_map);
                    }
                }
            }
        }

        public static void InitMappingV2(string svc_code, Action<List<CommandMapping>> initCallback)
        {
            // Checked outside the lock, then again inside it, so the callback runs once per
            // service.
            if (_code_mapV2.ContainsKey(svc_code) == true)
            {
                return;
            }
            lock (_mappingV2_lock_obj)
            {
                if (_code_mapV2.ContainsKey(svc_code)) return;
                List<CommandMapping> maps = new List<CommandMapping>();
                // The list goes into the dictionary before the callback fills it, so if the
                // callback throws, the service stays registered with whatever was added and is not
                // initialised again.
                _code_mapV2[svc_code] = maps;
                initCallback(maps);
            }
        }

        public static void AddMap(CommandMapping map)
        {
            lock (_mapping_lock_obj)
            {
                _code_map.Add(map);
            }
        }

        /// <summary>
        /// use code to find out the mapping item.
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static CommandMapping GetMapItem(string code)
        {
            CommandMapping map = DoGetMapItem(_mapping_lock_obj, _code_map, code);
            if (map != null)
            {
                return map;
            }

            // Per-service lists are searched in dictionary enumeration order and the loop stops at
            // the first match; a code also found in the global list never reaches here.
            CThreadFuncs.LockAndExecute(_mappingV2_lock_obj, () =>
            {
                foreach (var k in _code_mapV2)
                {
                    map = DoGetMapItem(_mappingV2_lock_obj, k.Value, code);
                    if (map != null) { break; }
                }
            });

            return map;
        }

        private static CommandMapping DoGetMapItem(object lock_obj, List<CommandMapping> maps, string code)
        {
            CommandMapping map = null;
            CThreadFuncs.LockAndExecute(lock_obj, () =>
            {
                map = maps.Where(n => n.code.ToLower() == code.ToLower()).FirstOrDefault();
                if (map != null)
                {
                    // The returned mapping is a new object of the registered one's runtime type,
                    // filled through CFuncsExtension.CopyTo with "code" as its third argument and
                    // given the original's code afterwards, so per-request calls such as Init and
                    // Execute act on a separate object from the one kept in the list.
                    object instance = Activator.CreateInstance(map.GetType());
                    CFuncsExtension.CopyTo(map, instance, new string[] { "code" });

                    var copy = instance as CommandMapping;
                    try
                    {
                        var original = map;
                        map = copy;
                        copy.code = original.code;
                    }
                    catch { }
                }
            });
            return map;
        }



    }
}
