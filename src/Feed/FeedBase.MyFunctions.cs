/*
 * Shared static helpers for the feed: string comparison and JSON output, the lock-guarded
 * connection and channel registries with add, remove, find and count, and settings read from
 * appSettings. Each setting getter parses its key, replaces an out-of-range value with a default
 * and caches the result in a static nullable field. Once a value is cached, later changes to the
 * setting are not seen.
 */
#define DEBUG
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Data;
using System.Web;
using System.Net.WebSockets;
using System.Web.WebSockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Celestial;
using Celestial.Common;

namespace ajaxLib.Feed
{
    public partial class FeedBase : IHttpHandler
    {
        private static void MakeJSONContentType(HttpContext context)
        {
            context.Response.ContentType = "text/json";
        }

        /// <summary>
        /// Null-aware, case-insensitive equality used for ids, uids and commands. Two nulls are
        /// equal and a single null is not. Unequal lengths return false before the culture-aware
        /// ignore-case compare; e.g. "Bob" equals "bob".
        /// </summary>
        private static bool IsStrEqual(string s1, string s2)
        {
            if (s1 == null && s2 == null) return true;
            if ((s1 != null && s2 == null) || (s1 == null && s2 != null)) return false;
            if (s1.Length != s2.Length) return false;
            return string.Compare(s1, s2, true) == 0;
        }

        /// <summary>
        /// Null becomes an empty string; anything else uses its ToString, which for a JSON token
        /// yields its JSON text.
        /// </summary>
        private static string ToStr(object o)
        {
            if (o == null) return string.Empty;
            return o.ToString();
        }

        /// <summary>
        /// Null properties are omitted, so an envelope without request_id or channel has no such
        /// keys.
        /// </summary>
        private static string ToJSON(object o)
        {
            return JsonConvert.SerializeObject(o
                , new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
        }

        #region "Connection"
        /// <summary>
        /// Appended without a duplicate check; every new MyConnectionObject has a fresh cn_id.
        /// </summary>
        private static void AddConnection(MyConnectionObject cn)
        {
            if (cn == null) return;
            lock (_conn_lock_obj)
            {
                _conn_list.Add(cn);
            }
        }

        /// <summary>
        /// Unregisters and disposes a connection; several paths call it, and repeat calls do no
        /// harm. It detaches the connection from each channel id it recorded, or from $default when
        /// it recorded none. Disposal runs in a finally, so it happens even if detaching fails.
        /// </summary>
        private static void RemoveConnection(MyConnectionObject cn)
        {
            if (cn == null) return;
            lock (_conn_lock_obj)
            {
                try
                {
                    _conn_list.Remove(cn);
                }
                catch { }
            }
            try
            {
                Debug.Assert(cn.channel_id != null);
                if (cn.channel_id.Count == 0)
                {
                    // Adds $default to the connection's own list before the loop reads it.
                    cn.channel_id.Add(CHANNEL_ID_DEFAULT);
                }
                foreach (var ch_id0 in cn.channel_id)
                {
                    var ch = FindChannel(ch_id0, cn.feed_id);
                    if (ch != null)
                    {
                        ch.RemoveMember(cn);
                    }
                }
            }
            catch { }
            finally
            {
                try
                {
                    cn.Dispose();
                    cn = null;
                }
                catch { }
            }
        }

        /// <summary>
        /// Finds the live connection for a session in a feed; a blank session id never matches.
        /// Used to replace the previous connection on reconnect.
        /// </summary>
        private static MyConnectionObject FindConnection(string sess_id, string feed_id)
        {
            if (string.IsNullOrWhiteSpace(sess_id)) return null;
            MyConnectionObject cn0 = null;
            lock (_conn_lock_obj)
            {
                cn0 = _conn_list.Where(n => IsStrEqual(n.sess_id, sess_id) && IsStrEqual(n.feed_id, feed_id)).FirstOrDefault();
            }
            return cn0;
        }

        /// <summary>
        /// Returns the first connection in the feed with this uid; several connections may share a
        /// uid, but only one is returned.
        /// </summary>
        private static MyConnectionObject FindConnectionByUID(string uid, string feed_id)
        {
            if (string.IsNullOrWhiteSpace(uid)) return null;
            MyConnectionObject cn0 = null;
            lock (_conn_lock_obj)
            {
                cn0 = _conn_list.Where(n => IsStrEqual(n.uid, uid) && IsStrEqual(n.feed_id, feed_id)).FirstOrDefault();
            }
            return cn0;
        }

        /// <summary>
        /// A blank feed_id counts connections across all feeds.
        /// </summary>
        private static int GetConnectionCount(string feed_id)
        {
            var cnt0 = 0;
            lock (_conn_lock_obj)
            {
                if (string.IsNullOrWhiteSpace(feed_id))
                    cnt0 = _conn_list.Count;
                else
                    cnt0 = _conn_list.Where(n => IsStrEqual(n.feed_id, feed_id)).Count();
            }
            return cnt0;
        }
        #endregion

        #region "ChannelObject"
        private static void AddChannel(ChannelObject ch)
        {
            if (ch == null) return;
            lock (_channel_lock_obj)
            {
                _channel_list.Add(ch);
            }
        }

        /// <summary>
        /// The closing flag, set under the list lock, makes repeat calls return early. The channel
        /// leaves the registry, then each member connection drops its id; conn_list itself is left
        /// as it is.
        /// </summary>
        private static void RemoveChannel(ChannelObject ch)
        {
            if (ch == null) return;
            if (ch.closing) return;
            lock (_channel_lock_obj)
            {
                ch.closing = true;
                try
                {
                    _channel_list.Remove(ch);
                }
                catch { }
            }
            if (ch.conn_list != null && ch.conn_list.Count > 0)
            {
                foreach (var cn0 in ch.conn_list)
                {
                    cn0.LeaveChannel(ch);
                }
            }
        }

        /// <summary>
        /// Matches id and feed case-insensitively and returns null for a closing channel, so
        /// handlers treat it as missing.
        /// </summary>
        private static ChannelObject FindChannel(string channel_id, string feed_id)
        {
            ChannelObject ch0 = null;
            lock (_channel_lock_obj)
            {
                ch0 = _channel_list.Where(n => IsStrEqual(n.id, channel_id) && IsStrEqual(n.feed_id, feed_id)).FirstOrDefault();
            }
            if (ch0 != null && ch0.closing) return null;
            return ch0;
        }

        /// <summary>
        /// Counts only channels that are not closing; a blank feed counts all feeds. Channel create
        /// compares the result with MaxChannel.
        /// </summary>
        private static int GetChannelCount(string feed_id)
        {
            var cnt0 = 0;
            lock (_channel_lock_obj)
            {
                if (string.IsNullOrWhiteSpace(feed_id))
                    cnt0 = _channel_list.Where(n => !n.closing).Count();
                else
                    cnt0 = _channel_list.Where(n => IsStrEqual(n.feed_id, feed_id) && !n.closing).Count();
            }
            return cnt0;
        }
        #endregion

        /// <summary>
        /// Receive chunk size from ws_incoming_buffer_max_size. Blank means 4096, and a number at
        /// or below 512 or above 10 MiB also becomes 4096: "256" gives 4096, "8192" stays 8192. A
        /// non-numeric value returns 4096 without caching, so the setting is read again on the next
        /// call.
        /// </summary>
        public static int GetIncomingMsgBufferSize()
        {
            if (incoming_buffer_max_size != null) return incoming_buffer_max_size.Value;

            var max_size_s = ConfigurationManager.AppSettings["ws_incoming_buffer_max_size"];
            if (string.IsNullOrWhiteSpace(max_size_s)) max_size_s = "4096";
            var max_size = 0;
            if (int.TryParse(max_size_s, out max_size))
            {
                if (max_size <= 512 || max_size > 10 * 1024 * 1024)
                {
                    max_size = 4096;
                }
                incoming_buffer_max_size = max_size;
                return max_size;
            }
            else
            {
                max_size = 4096;
            }
            return max_size;
        }

        /// <summary>
        /// Same parsing for ws_incoming_msg_max_size, the cap on a whole reassembled message; set
        /// below the chunk size, a single full chunk already exceeds it.
        /// </summary>
        public static int GetIncomingMsgSize()
        {
            if (incoming_msg_max_size != null) return incoming_msg_max_size.Value;

            var max_size_s = ConfigurationManager.AppSettings["ws_incoming_msg_max_size"];
            if (string.IsNullOrWhiteSpace(max_size_s)) max_size_s = "4096";
            var max_size = 0;
            if (int.TryParse(max_size_s, out max_size))
            {
                if (max_size <= 512 || max_size > 10 * 1024 * 1024)
                {
                    max_size = 4096;
                }
                incoming_msg_max_size = max_size;
                return max_size;
            }
            else
            {
                max_size = 4096;
            }
            return max_size;
        }

        /// <summary>
        /// Any value other than blank, "0" or "false" (in any case) turns the built-in command
        /// handlers off.
        /// </summary>
        public static bool DisableDefaultHandler()
        {
            if (disable_default_handler != null) return disable_default_handler.Value;

            var x_s = ConfigurationManager.AppSettings["ws_disable_default_handler"];
            if (string.IsNullOrWhiteSpace(x_s)) x_s = "0";
            if (x_s == "0" || x_s.ToLower() == "false")
            {
                disable_default_handler = false;
            }
            else
            {
                disable_default_handler = true;
            }
            return disable_default_handler.Value;
        }

        /// <summary>
        /// 0 means same origin, 1 any origin, 2 decided by OnCheckOrigin; anything outside 0 to 2,
        /// or non-numeric, becomes 0.
        /// </summary>
        public static int OriginGateControl()
        {
            if (origin_gate_control != null) return origin_gate_control.Value;

            var x_s = ConfigurationManager.AppSettings["ws_origin_gate_control"];
            if (string.IsNullOrWhiteSpace(x_s)) x_s = "0";
            var x_i = 0;
            if (int.TryParse(x_s, out x_i))
            {
                if (x_i < ORIGIN_GATE_CONTROL_SAME_ORIGIN || x_i > ORIGIN_GATE_CONTROL_APP_CONTROL)
                {
                    x_i = ORIGIN_GATE_CONTROL_SAME_ORIGIN;
                }
                origin_gate_control = x_i;
            }
            else
            {
                origin_gate_control = ORIGIN_GATE_CONTROL_SAME_ORIGIN;
            }
            return origin_gate_control.Value;
        }

        /// <summary>
        /// Channel cap per feed; blank, zero, negative, above 10000 or non-numeric gives 1000.
        /// </summary>
        public static int MaxChannel()
        {
            if (max_channel != null) return max_channel.Value;

            var x_s = ConfigurationManager.AppSettings["ws_max_channel"];
            if (string.IsNullOrWhiteSpace(x_s)) x_s = "0";
            var x_i = 0;
            if (int.TryParse(x_s, out x_i))
            {
                if (x_i <= 0 || x_i > 10000)
                {
                    x_i = 1000;
                }
                max_channel = x_i;
            }
            else
            {
                max_channel = 1000;
            }
            return max_channel.Value;
        }

        /// <summary>
        /// Connection cap checked before a connection is accepted; a missing or out-of-range value
        /// gives 5000.
        /// </summary>
        public static int MaxConnection()
        {
            if (max_conn != null) return max_conn.Value;

            var x_s = ConfigurationManager.AppSettings["ws_max_connection"];
            if (string.IsNullOrWhiteSpace(x_s)) x_s = "0";
            var x_i = 0;
            if (int.TryParse(x_s, out x_i))
            {
                if (x_i <= 0 || x_i > 10000)
                {
                    x_i = 5000;
                }
                max_conn = x_i;
            }
            else
            {
                max_conn = 5000;
            }
            return max_conn.Value;
        }

        /// <summary>
        /// Defaults to true; "0" or "false" stops Broadcast from delivering to $default.
        /// </summary>
        public static bool AllowBroadcastToDefChannel()
        {
            if (allow_broadcast_to_def_channel != null) return allow_broadcast_to_def_channel.Value;

            var x_s = ConfigurationManager.AppSettings["ws_allow_broadcast_to_def_channel"];
            if (string.IsNullOrWhiteSpace(x_s)) x_s = "1";
            if (x_s == "0" || x_s.ToLower() == "false")
            {
                allow_broadcast_to_def_channel = false;
            }
            else
            {
                allow_broadcast_to_def_channel = true;
            }
            return allow_broadcast_to_def_channel.Value;
        }

        private static int? incoming_buffer_max_size;    // set in bytes
        private static int? incoming_msg_max_size;       // entire incoming message may come in chunk
        private static bool? disable_default_handler;
        private static int? origin_gate_control = null;
        /// <summary>
        /// Values returned by OriginGateControl and tested in ProcessRequest.
        /// </summary>
        public const int ORIGIN_GATE_CONTROL_SAME_ORIGIN = 0;
        public const int ORIGIN_GATE_CONTROL_ALLOW_ANYONE = 1;
        public const int ORIGIN_GATE_CONTROL_APP_CONTROL = 2;
        /// <summary>
        /// Null until the matching getter first caches a value.
        /// </summary>
        private static int? max_channel = null;
        private static int? max_conn = null;
        private static bool? allow_broadcast_to_def_channel;
    }
}
