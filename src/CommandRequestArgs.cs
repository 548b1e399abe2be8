/*
 * Carries one command request: the HTTP context and database connection held by the base class, a
 * lazily created Hashtable of named values, and the CommandResponse that handlers fill. Typed
 * getters read that table and fall back to a fixed default when a key is absent. GetAxn resolves
 * an action name from the request, the table, or a JSON object stored under "jsondata", in that
 * order.
 */
using System;
using System.Text;
using Newtonsoft.Json.Linq;
using System.Web;
using Celestial.Common;
using Celestial.Web;
using System.Collections;
using Celestial.DB.DataLib;
using System.Data;

namespace ajaxLib
{
    public class CommandRequestArgs : RequestArgsBase
    {
        private Hashtable _data = null;

        public CommandRequestArgs()
        {
            result = new CommandResponse();
        }

        public CommandRequestArgs(HttpContext context, IDbConnection cn)
            : base(context, cn)
        {
            result = new CommandResponse();
        }

        public static CommandRequestArgs InitWith(HttpContext context, IDbConnection cn)
        {
            // Unlike the (context, cn) constructor, this path sets the context and connection
            // after construction through ChangeContext and ChangeDb.
            CommandRequestArgs args = new CommandRequestArgs();
            args.ChangeContext(context);
            args.ChangeDb(cn);

            return args;
        }

        public static CommandRequestArgs InitWith(HttpContext context, CAdapter ad)
        {
            CommandRequestArgs args = new CommandRequestArgs();
            args.ChangeContext(context);
            // The connection is taken from the adapter's DbConn rather than passed separately.
            args.SetAdapter(ad);
            args.ChangeDb(ad.DbConn);

            return args;
        }

        public CommandResponse result { get; private set; }

        public Hashtable Data
        {
            get 
            {
                // Created on first access, so reading Data never returns null.
                if (_data == null)
                {
                    _data = new Hashtable();
                }
                return _data; 
            }
        }

        public void AddData(string request_code, object value)
        {
            // Assigning through the Hashtable indexer replaces any existing value for the same key
            // instead of throwing.
            this.Data[request_code] = value;
        }

        /// <summary>
        /// for checking whether a data object is empty or not. and fill msg param if it is empty.
        /// </summary>
        /// <param name="param_name"></param>
        /// <param name="fill_msg"></param>
        /// <returns></returns>
        public bool IsDataEmpty(string param_name, bool fill_msg = true)
        {
            // A missing key gives null from the Hashtable indexer, which is passed to ToStr like
            // any stored value.
            string s = Data[param_name].ToStr();
            if (s.IsEmpty())
            {
                if (fill_msg)
                {
                    // For param_name "qty" the message is "'qty' param cannot be blank".
                    result.msg = Celestial.Common.CDbFuncsExtension.FormatString("'{0}' param cannot be blank", param_name);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// for checking whether several data objects are empty or not. and fill msg param if it is empty.
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public bool IsDataEmpty(params string[] p)
        {
            // Stops at the first empty name, so msg names only that one: with "a" set and "b"
            // blank, IsDataEmpty("a", "b") returns true with a message about "b".
            foreach (string c in p)
            {
                if (IsDataEmpty(c, true))
                {
                    return true;
                }
            }
            return false;
        }

        public string GetString(string k)
        {
            // Absent keys give fixed defaults: an empty string here, and DateTime.MinValue, false
            // and Guid.Empty in the other getters.
            if (this.Data.ContainsKey(k))
            {
                return this.Data[k].ToStr();
            }
            return string.Empty;
        }

        public DateTime GetDate(string k)
        {
            if (this.Data.ContainsKey(k))
            {
                return this.Data[k].ToDate();
            }
            return DateTime.MinValue;
        }

        public bool GetBool(string k)
        {
            if (this.Data.ContainsKey(k))
            {
                return this.Data[k].ToBool();
            }
            return false;
        }

        public Guid GetGuid(string k)
        {
            if (this.Data.ContainsKey(k))
            {
                return this.Data[k].ToGuid();
            }
            return Guid.Empty;
        }
        
        /// <summary>
        /// for axn or sub action, gets value of axn, axn2, axn3...
        /// 
        /// if idx &lt;= 1, it will get axn, if idx = 2, it will get axn2, if idx = 3, it will get axn3.
        /// </summary>
        /// <param name="idx"></param>
        /// <returns></returns>
        public string GetAxn(int idx = 0)
        {
            string axn;
            // For idx 3 the name looked up is "axn3"; idx 0, 1 or any negative number all use
            // plain "axn".
            if (idx > 1)
            {
                axn = this.context.Request["axn" + idx.ToString()];
                if (axn.IsEmpty())
                {
                    // A value in Data is returned at once; the JSON object under "jsondata" is
                    // read only when Data lacks the key.
                    if (this.Data.ContainsKey("axn" + idx.ToString()))
                    {
                        return this.GetString("axn" + idx.ToString());
                    }
                    else if (this.Data.ContainsKey("jsondata"))
                    {
                        JObject p = this.Data["jsondata"] as JObject;
                        axn = (string)p["axn" + idx.ToString()];
                    }
                }
            }
            else
            {
                axn = this.context.Request["axn"];
                if (axn.IsEmpty())
                {
                    if (this.Data.ContainsKey("axn"))
                    {
                        return this.GetString("axn");
                    }
                    else if (this.Data.ContainsKey("jsondata"))
                    {
                        JObject p = this.Data["jsondata"] as JObject;
                        axn = (string)p["axn"];
                    }
                }
            }

            // When no source has the name, this is the request's own value, which may be null or
            // empty; a missing key in the JSON object also yields null.
            return axn;
        }
    }

    public class CommandResponse : ResponseBase
    {
        public CommandResponse()
        {
        }
    }
}
