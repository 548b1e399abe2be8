/*
 * Entry point of the WebSocket feed as an ASP.NET HTTP handler. ProcessRequest first makes sure
 * the shared default and sys admin channels exist. It then runs the origin gate, the optional
 * security hook, the connection cap and session-id extraction in that order, refusing with 400 or
 * 401 at the first failure. Finally it hands WebSocket requests to ProcessWSRequest. Connection
 * and channel state is static and shared by all handler instances.
 */
#define DEBUG
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Data;
using System.Web;
using System.Net;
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
        #region "IHttpHandler"
        public void ProcessRequest(HttpContext context)
        {
            OnInit_internal();
            ArgsObject args0 = new ArgsObject(feed_id, context);

            #region "Origin checking"
            var gate_control = OriginGateControl();
            // Modes 0 and 2 require an Origin header; mode 1 skips this block.
            if (gate_control == ORIGIN_GATE_CONTROL_APP_CONTROL || gate_control == ORIGIN_GATE_CONTROL_SAME_ORIGIN)
            {
                if (context.Request.Headers.AllKeys.Where(n => IsStrEqual(n, "origin")).Count() == 0)
                {
                    context.Response.StatusCode = 400;
                    return;
                }
                var origin_s0 = ToStr(context.Request.Headers["origin"]);
                Debug.WriteLine(string.Format("{0}-origin={1}", DateTime.Now.ToString("d/MMM/yy @ HH:mm:ss.fff"), origin_s0));
                // Mode 0, or mode 2 with no OnCheckOrigin set, accepts only when the lower-cased
                // request URL begins with the Origin text, so an Origin equal to the URL's scheme
                // and host passes.
                if (gate_control == ORIGIN_GATE_CONTROL_SAME_ORIGIN || OnCheckOrigin == null)
                {
                    var url_s0 = context.Request.Url.ToString().ToLower();
                    if (!url_s0.StartsWith(origin_s0))
                    {
                        context.Response.StatusCode = 400;
                        return;
                    }
                }
                else
                {
                    OnCheckOrigin(args0);
                    if (!args0.IsOk())
                    {
                        context.Response.StatusCode = 400;
                        return;
                    }
                }
            }
            #endregion

            #region "Security checking"
            if (OnSecurityCheckpoint != null)
            {
                // Reset so that a verdict left by the origin hook cannot pass this check.
                args0.Reset();
                OnSecurityCheckpoint(args0);
                if (!args0.IsOk())
                {
                    context.Response.StatusCode = 401;
                    return;
                }
            }
            #endregion

            #region "Check Max Connection"
            var conn_cnt0 = GetConnectionCount(feed_id);
            // Strict greater-than: with a cap of 5000 and 5000 open connections in this feed, one
            // more is still accepted.
            if (conn_cnt0 > MaxConnection())
            {
                context.Response.StatusCode = 400;
                return;
            }
            #endregion

            var sess_id0 = string.Empty;
            if (OnExtractSessID != null)
            {
                args0.Reset();
                OnExtractSessID(args0);
                if (args0.IsOk())
                {
                    sess_id0 = ToStr(args0.data);
                }
            }
            else
            {
                // Without the hook, the whole Cookie header is the session id.
                sess_id0 = context.Request.Headers["Cookie"];
            }

            #region "Sess ID"
            if (string.IsNullOrWhiteSpace(sess_id0))
            {
                // A blank id gets a fresh GUID, so such a client is never matched as a reconnect.
                sess_id0 = System.Guid.NewGuid().ToString();
            }
            // Items carry the ids into ProcessWSRequest, which reads them back from the WebSocket
            // context.
            context.Items["sess_id"] = ToStr(sess_id0);
            #endregion

            context.Items["feed_id"] = ToStr(feed_id);
            if (context.IsWebSocketRequest)
            {
                // RequireSameOrigin is off because the origin gate above already ran; a request
                // that is not a WebSocket request ends here with no further output.
                context.AcceptWebSocketRequest(ProcessWSRequest
                    , new AspNetWebSocketOptions()
                    {
                        RequireSameOrigin = false
                    });
            }
        }
        /// <summary>
        /// A new instance serves each request; shared state lives in static fields.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }
        #endregion

        /// <summary>
        /// Creates $default (public) and $sys_adm (system) once per process, with a double check
        /// under the channel lock; both take this instance's feed_id. OnInit then runs on every
        /// request.
        /// </summary>
        private void OnInit_internal()
        {
            if (!_has_init)
            {
                if (_channel_list.Count == 0)
                {
                    lock (_channel_lock_obj)
                    {
                        if (_channel_list.Count == 0)
                        {
                            ChannelObject ch0 = new ChannelObject();
                            ch0.feed_id = ToStr(feed_id);
                            ch0.id = CHANNEL_ID_DEFAULT;
                            ch0.channel_type_id = CHANNEL_TYPE_PUBLIC;
                            AddChannel(ch0);

                            ch0 = new ChannelObject();
                            ch0.feed_id = ToStr(feed_id);
                            ch0.id = CHANNEL_ID_SYS_ADM;
                            ch0.channel_type_id = CHANNEL_TYPE_SYSTEM;
                            AddChannel(ch0);
                            // Kept for HasSysAdminOnline and DoCcSysAdminChannel.
                            _channel_sa = ch0;
                        }
                    }
                }
                _has_init = true;
            }
            OnInit();
        }

        public virtual void OnInit()
        {
        }

        /// <summary>
        /// Each lock object guards the list declared right after it.
        /// </summary>
        private static readonly object _conn_lock_obj = new object();
        private static List<MyConnectionObject> _conn_list  = new List<MyConnectionObject>();
        private static readonly object _channel_lock_obj = new object();
        private static List<ChannelObject> _channel_list = new List<ChannelObject>();
        private static readonly object _channel_sa_lock_obj = new object();
        private static ChannelObject _channel_sa = null;
        private static bool _has_init = false;
    }
}
