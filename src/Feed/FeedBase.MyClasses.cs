/*
 * Defines the data types behind the WebSocket feed: the context handed to handshake hooks, client
 * request and reply envelopes, per-connection state, channels, and the record copied to sys
 * admins. A received JSON text is parsed into an IncomingMsgObject, which holds a MsgObject and
 * flags that hooks and handlers use to steer processing. Handlers fill MsgObject.outgoing_data
 * through the SetOutgoing* setters. MyConnectionObject then serializes and sends it, with a send
 * lock and retries. ChannelObject keeps a lock-guarded member and admin list. The connection
 * records the channel ids it joined, so both sides are kept in step.
 */
#define DEBUG
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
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
        /// <summary>
        /// Carries a handshake-stage request to the OnCheckOrigin, OnSecurityCheckpoint and
        /// OnExtractSessID hooks. A hook reports success by setting msg to MSG_OK; for session
        /// extraction it also puts the session id in data.
        /// </summary>
        public class ArgsObject
        {
            public string feed_id { get; set; }
            public HttpContext context { get; set; }
            public string msg { get; set; }
            public object data { get; set; }

            public ArgsObject(string feed_id, HttpContext ctx)
            {
                this.feed_id = feed_id;
                context = ctx;
            }

            /// <summary>
            /// Clears only msg, so the next hook must set its own verdict; data and feed_id are
            /// kept.
            /// </summary>
            public void Reset()
            {
                msg = null;
            }

            /// <summary>
            /// Case-insensitive match against "ok" through IsStrEqual, so "OK" passes while null,
            /// blank or any other text such as "yes" fails.
            /// </summary>
            public bool IsOk()
            {
                return !string.IsNullOrWhiteSpace(msg)
                    && IsStrEqual(msg, MSG_OK);
            }
        }

        #region "MsgObject"
        /// <summary>
        /// Shape of a client JSON request, also used to carry the reply. outgoing_data goes to
        /// broadcast recipients and, through ReplyToCaller, to the caller unless
        /// outgoing_data_for_caller is set.
        /// </summary>
        public class MsgObject
        {
            public string request_id { get; set; }
            public string cmd { get; set; }
            public string axn { get; set; }
            public string axn2 { get; set; }
            /// <summary>
            /// Target channel ids; the dispatcher normalises this with ValidateChannel before any
            /// command handler reads it.
            /// </summary>
            public string[] channel { get; set; }
            public object data { get; set; }
            /// <summary>
            /// When set, the message is forwarded to its channels even on the paths where built-in
            /// commands are skipped.
            /// </summary>
            public bool broadcast { get; set; }
            public OutgoingMsgObject outgoing_data { get; set; }
            public OutgoingMsgObject outgoing_data_for_caller { get; set; }

            /// <summary>
            /// Shallow copy: channel, data and outgoing_data refer to the same objects as the
            /// source, and outgoing_data_for_caller is not carried over. Because the array is
            /// shared, ValidateChannel on the copy trims or defaults a single-entry array in place
            /// for the source too.
            /// </summary>
            public MsgObject Clone()
            {
                MsgObject o = new MsgObject();
                o.request_id = request_id;
                o.cmd = cmd;
                o.axn = axn;
                o.axn2 = axn2;
                o.broadcast = broadcast;
                o.channel = channel;
                o.data = data;
                o.outgoing_data = outgoing_data;
                o.ValidateChannel();
                return o;
            }

            /// <summary>
            /// Guarantees at least one non-blank, trimmed channel id with no exact duplicates. Null
            /// or empty becomes ["$default"]; otherwise blanks map to $default and other ids are
            /// trimmed, e.g. [" a", "", "a"] becomes ["a", "$default"].
            /// </summary>
            public void ValidateChannel()
            {
                if (channel == null || channel.Length == 0)
                {
                    channel = new string[] { CHANNEL_ID_DEFAULT };
                    return;
                }
                // A single entry is fixed in place without allocating a new array.
                if (channel.Count() == 1)
                {
                    if (string.IsNullOrWhiteSpace(channel[0]))
                        channel[0] = CHANNEL_ID_DEFAULT;
                    else
                        channel[0] = channel[0].Trim();
                    return;
                }
                channel = channel.Select(n => string.IsNullOrWhiteSpace(n) ? CHANNEL_ID_DEFAULT : n.Trim()).ToArray();
                // Distinct compares ordinally, so "A" and "a" both stay even though IsStrEqual
                // treats them as equal.
                var x0 = channel.Distinct().ToArray();
                if (x0.Length != channel.Count())
                {
                    channel = x0;
                }
                for (var i = 0; i < channel.Length; i++)
                {
                    channel[i] = channel[i].Trim();
                }
            }
        }
        #endregion

        /// <summary>
        /// Per-connection working state reused for every message the receive loop handles: the
        /// parsed request plus flags that hooks and handlers set to decide what happens next.
        /// </summary>
        public class IncomingMsgObject
        {
            public MyConnectionObject cn { get; private set; }
            public ByteArray raw_msg_bin { get; set; }
            public string raw_msg { get; private set; }
            public MsgObject msg { get; internal set; }
            public bool has_process { get; set; }
            /// <summary>
            /// Set by a hook to make ReplyToCaller send the outgoing payload back to the sender.
            /// </summary>
            public bool reply_to_caller { get; set; }
            /// <summary>
            /// A hook clears this to stop the handler right after ReplyToCaller.
            /// </summary>
            public bool should_continue { get; set; }
            /// <summary>
            /// Set by the bye handler; the receive loop in ProcessWSRequest breaks when it sees it.
            /// </summary>
            public bool kill_connection { get; set; }

            public IncomingMsgObject(MyConnectionObject cn)
            {
                this.cn = cn;
            }

            /// <summary>
            /// Returns to the state before any message arrived. should_continue defaults to true,
            /// so handlers proceed unless a hook says otherwise.
            /// </summary>
            public void Reset()
            {
                raw_msg_bin = null;
                raw_msg = null;
                msg = null;
                reply_to_caller = false;
                has_process = false;
                kill_connection = false;
                should_continue = true;
            }

            /// <summary>
            /// Resets only the steering flags and keeps the parsed message, so flags left by
            /// OnPreProcessIncomingRequest do not leak into the OnProcessCmd stage.
            /// </summary>
            public void ResetForCmdProcess()
            {
                reply_to_caller = false;
                has_process = false;
                kill_connection = false;
                should_continue = true;
            }

            /// <summary>
            /// Reset runs first, so flags from the previous message are dropped. JSON that
            /// deserializes to null, such as the text "null", yields an empty MsgObject. Malformed
            /// JSON throws out to the receive loop, whose catch ends the connection.
            /// </summary>
            public void ParseMsg(string msg0)
            {
                Reset();
                raw_msg = msg0;
                msg = JsonConvert.DeserializeObject<MsgObject>(msg0) ?? new MsgObject();
                // Lower-casing lets the dispatcher line up with the lower-case CMD_ and AXN_
                // constants.
                if (!string.IsNullOrWhiteSpace(msg.cmd)) msg.cmd = msg.cmd.ToLower();
                if (!string.IsNullOrWhiteSpace(msg.axn)) msg.axn = msg.axn.ToLower();
                if (!string.IsNullOrWhiteSpace(msg.axn2)) msg.axn2 = msg.axn2.ToLower();
            }

            /// <summary>
            /// Wraps user_msg as {msg: ...} inside an OutgoingMsgObject and stores it as
            /// msg.outgoing_data. The envelope's msg is the status, MSG_OK unless one is given. The
            /// request_id is echoed so the client can match the reply, and the channel list is
            /// copied after validation.
            /// </summary>
            public void SetOutgoingMsg(string user_msg, string status_msg = null)
            {

                OutgoingMsgObject o = new OutgoingMsgObject();
                if (status_msg == null) status_msg = MSG_OK;
                o.msg = status_msg;
                // Paths such as a blank or oversized frame reach this setter before any message
                // was parsed.
                if (msg == null) msg = new MsgObject();
                if (!string.IsNullOrWhiteSpace(msg.request_id))
                {
                    o.request_id = msg.request_id;
                }
                msg.ValidateChannel();
                o.channel = msg.channel;
                o.data = new {
                    msg = ToStr(user_msg)
                };
                msg.outgoing_data = o;
            }

            /// <summary>
            /// Same envelope as SetOutgoingMsg, but data is a typed payload such as
            /// OutgoingChatMsgObject, serialized with its own properties.
            /// </summary>
            public void SetOutgoingData(OutgoingDataBaseObject data, string status_msg = null)
            {
                OutgoingMsgObject o = new OutgoingMsgObject();
                if (status_msg == null) status_msg = MSG_OK;
                o.msg = status_msg;
                if (msg == null) msg = new MsgObject();
                if (!string.IsNullOrWhiteSpace(msg.request_id))
                {
                    o.request_id = msg.request_id;
                }
                msg.ValidateChannel();
                o.channel = msg.channel;
                o.data = data;
                msg.outgoing_data = o;
            }

            /// <summary>
            /// Unlike the other two setters, this leaves channel unset, so ToJSON omits it from the
            /// reply.
            /// </summary>
            public void SetOutgoingRawData(object data, string status_msg = null)
            {
                OutgoingMsgObject o = new OutgoingMsgObject();
                if (status_msg == null) status_msg = MSG_OK;
                o.msg = status_msg;
                if (msg == null) msg = new MsgObject();
                if (!string.IsNullOrWhiteSpace(msg.request_id))
                {
                    o.request_id = msg.request_id;
                }
                o.data = data;
                msg.outgoing_data = o;
            }
        }

        #region "OutgoingMsgObject"
        /// <summary>
        /// JSON envelope sent to clients: msg is the status text, request_id echoes the request,
        /// channel names the targets and data is the payload.
        /// </summary>
        public class OutgoingMsgObject
        {
            public string msg { get; set; }
            public string request_id { get; set; }
            public string[] channel { get; set; }
            public object data { get; set; }
        }
        #endregion

        #region "OutgoingDataBaseObject"
        /// <summary>
        /// Base type for the typed payloads that SetOutgoingData accepts.
        /// </summary>
        public class OutgoingDataBaseObject
        {
            public OutgoingDataBaseObject()
            {
            }
        }
        #endregion

        #region "OutgoingChatMsgObject"
        public class OutgoingChatMsgObject : OutgoingDataBaseObject
        {
            public string sender { get; set; }
            public string msg { get; set; }
            public OutgoingChatMsgObject()
            {
            }
        }
        #endregion

        #region "MyConnectionBaseObject"
        /// <summary>
        /// The part of a connection that my-status returns to its client.
        /// </summary>
        public class MyConnectionBaseObject
        {
            public DateTime connected_on { get; internal set; }
            public DateTime last_access_on { get; internal set; }
            public List<string> channel_id { get; set; }
            /// <summary>
            /// Filled only on the copies that GetMyStatus builds; the live counter is request_cnt
            /// in MyConnectionObject.
            /// </summary>
            public long request_count { get; internal set; }
        }
        #endregion

        #region "MyConnectionObject"
        /// <summary>
        /// One accepted WebSocket. It holds the session and feed, the uid set by helo, a random
        /// cn_id, the socket, a cancellation source whose token ends its receive loop, and the ids
        /// of channels it joined. It sits in the static connection list until RemoveConnection
        /// takes it out and disposes it.
        /// </summary>
        public class MyConnectionObject : MyConnectionBaseObject, IDisposable
        {
            public string feed_id { get; set; }
            public string sess_id { get; private set; }
            /// <summary>
            /// Null until helo succeeds; admin checks and FindConnectionByUID compare against it.
            /// </summary>
            public string uid { get; set; }
            /// <summary>
            /// A new GUID for each connection; ChannelObject membership compares on this value, not
            /// on object identity.
            /// </summary>
            public string cn_id { get; private set; }
            /// <summary>
            /// Excluded from JSON because connection objects are serialized when traffic is copied
            /// to sys admins.
            /// </summary>
            [JsonIgnore]
            public WebSocket socket { get; set; }
            [JsonIgnore]
            public CancellationTokenSource cxl_token { get; private set; }

            /// <summary>
            /// Allows one SendAsync at a time on this socket, since broadcasts running for other
            /// connections can target it at the same moment.
            /// </summary>
            private readonly SemaphoreSlim send_lock = new SemaphoreSlim(1, 1);

            public MyConnectionObject(WebSocket ws, string sid, string feed_id)
            {
                this.feed_id = feed_id;
                this.sess_id = sid;
                cn_id = System.Guid.NewGuid().ToString();
                connected_on = DateTime.Now;
                last_access_on = DateTime.Now;
                socket = ws;
                cxl_token = new CancellationTokenSource();
                channel_id = new List<string>();
            }

            /// <summary>
            /// Nulls cxl_token and socket after disposing them, so SendRawMsg becomes a no-op and a
            /// second call does nothing; errors from disposal are swallowed.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    if (cxl_token != null)
                    {
                        cxl_token.Dispose();
                        cxl_token = null;
                    }
                }
                catch { }

                try
                {
                    if (socket != null)
                    {
                        socket.Dispose();
                        socket = null;
                    }
                }
                catch { }
            }

            /// <summary>
            /// Sends one complete text frame. Each attempt waits up to 40 ms for send_lock and
            /// sleeps 30 ms when it misses; after 10 misses, roughly 700 ms, it gives up with a
            /// timeout. Any failure, including an error from SendAsync, removes this connection.
            /// AbortWSProcessException is raised only when throw_ex is set.
            /// </summary>
            public async Task SendRawMsg(ArraySegment<byte> buffer, bool throw_ex)
            {
                // A disposed connection has no token, so broadcasts that still hold it in a
                // snapshot skip it here.
                if (cxl_token == null) return;
                try
                {
                    var retry = 0;
                    while (retry < 10)
                    {
                        if (await send_lock.WaitAsync(40))
                        {
                            try
                            {
                                await socket.SendAsync(buffer, WebSocketMessageType.Text, true, cxl_token.Token);
                                // Success; the finally still releases the lock before the loop
                                // exits.
                                break;
                            }
                            finally
                            {
                                send_lock.Release();
                            }
                        }
                        // Blocks the thread for the back-off instead of awaiting.
                        Thread.Sleep(30);
                        retry++;
                    }
                    if (retry == 10) throw new TimeoutException();
                }
                catch
                {
                    // always remove the connection from the list
                    RemoveConnection(this);
                    // then throw exception (propagate it), if write to the original stream
                    if (throw_ex) throw new AbortWSProcessException();
                }
            }

            /// <summary>
            /// Sends serialized text to this connection, then queues a copy for the sys admins if
            /// any is online. Null or empty text sends nothing. throw_ex is true because handlers
            /// call this on the sender's own connection, so a failed send unwinds that connection's
            /// receive loop.
            /// </summary>
            public async Task SendMsg(MsgObject o, string msg)
            {
                if (msg == null || msg.Length == 0) return;
                await SendRawMsg(new ArraySegment<byte>(Encoding.UTF8.GetBytes(msg)), throw_ex: true);
                if (HasSysAdminOnline())
                {
                    CcSysAdminChannel(new SysAdminMsgObject()
                    {
                        sender = this,
                        recipient = new MyConnectionObject[] { this },
                        msg_obj = o,
                        msg_str = msg
                    });
                }
            }

            /// <summary>
            /// Sends a bare {msg:"ok"} envelope with the request_id echoed and no data.
            /// </summary>
            public async Task SendOK(MsgObject msg_obj)
            {
                OutgoingMsgObject o = new OutgoingMsgObject();
                o.msg = MSG_OK;
                if (!string.IsNullOrWhiteSpace(msg_obj.request_id))
                {
                    o.request_id = msg_obj.request_id;
                }

                await SendMsg(msg_obj, ToJSON(o));
            }

            /// <summary>
            /// Sends only when a hook set reply_to_caller. The payload is outgoing_data_for_caller
            /// if present, else outgoing_data; when both are null, SendMsg receives null and sends
            /// nothing.
            /// </summary>
            public async Task ReplyToCaller(IncomingMsgObject incoming_msg, MsgObject msg_obj)
            {
                if (!incoming_msg.reply_to_caller) return;
                string msg2;
                if (incoming_msg.msg.outgoing_data_for_caller != null)
                {
                    msg2 = ToJSON(incoming_msg.msg.outgoing_data_for_caller);
                }
                else
                {
                    msg2 = incoming_msg.msg.outgoing_data == null ? null : ToJSON(incoming_msg.msg.outgoing_data);
                }
                if (msg_obj == null) msg_obj = incoming_msg.msg.Clone();
                await SendMsg(msg_obj, msg2);
            }

            /// <summary>
            /// Incremented with Interlocked and read with Interlocked.Read, so the 64-bit value is
            /// never read torn.
            /// </summary>
            private long request_cnt = 0;

            /// <summary>
            /// Called once for every complete message the loop receives, before it is processed.
            /// </summary>
            public void UpdateLastAccessOn()
            {
                last_access_on = DateTime.Now;
                Interlocked.Increment(ref request_cnt);
            }

            public long GetRequestCount()
            {
                return Interlocked.Read(ref request_cnt);
            }

            /// <summary>
            /// Records the channel id on the connection's side; an id already present, compared
            /// case-insensitively, is not added again.
            /// </summary>
            public void JoinChannel(ChannelObject ch)
            {
                lock (cn_id)
                {
                    var cnt0 = channel_id.Where(n => IsStrEqual(n, ch.id)).Count();
                    if (cnt0 == 0)
                    {
                        channel_id.Add(ch.id);
                    }
                }
            }

            /// <summary>
            /// Scans from the end and stops at the first match, so only one matching entry is
            /// removed.
            /// </summary>
            public void LeaveChannel(ChannelObject ch)
            {
                if (channel_id == null || channel_id.Count == 0) return;
                lock (cn_id)
                {
                    var cnt0 = channel_id.Count;
                    for (var i = cnt0 - 1; i >= 0; i--)
                    {
                        if (IsStrEqual(ch.id, channel_id[i]))
                        {
                            channel_id.RemoveAt(i);
                            break;
                        }
                    }
                }
            }

            /// <summary>
            /// channel_id on the snapshot is the same list object, not a copy, so it shows any
            /// later joins until it is serialized.
            /// </summary>
            public MyConnectionBaseObject GetMyStatus()
            {
                MyConnectionBaseObject o = new MyConnectionBaseObject();
                o.connected_on = connected_on;
                o.last_access_on = last_access_on;
                o.channel_id = channel_id;
                o.request_count = GetRequestCount();
                return o;
            }
        }
        #endregion

        #region "ChannelObject"
        /// <summary>
        /// Fields a client may send in a channel command's data (id, description, admin, uid), and
        /// the shape that channel list returns.
        /// </summary>
        public class ChannelObjectBase
        {
            public string id { get; set; }
            public string description { get; set; }
            public List<string> admin { get; set; }
            /// <summary>
            /// Set only when channel list builds its result.
            /// </summary>
            public int member_count { get; set; }
            /// <summary>
            /// Uid list read only by the member-add and member-delete commands.
            /// </summary>
            public List<string> uid { get; set; }
        }
        /// <summary>
        /// A live channel in the static channel list: its feed, its type (public, private or
        /// system) and the connections in it. The member and admin lists are guarded by a
        /// per-channel lock.
        /// </summary>
        public class ChannelObject : ChannelObjectBase
        {
            public string feed_id { get; set; }
            public int channel_type_id { get; set; }
            public List<MyConnectionObject> conn_list { get; private set; }
            /// <summary>
            /// Set by RemoveChannel; from then on FindChannel no longer returns the channel.
            /// </summary>
            public bool closing { get; set; }
            private readonly object _lock_obj = new object();

            public ChannelObject() : base()
            {
                conn_list = new List<MyConnectionObject>();
                admin = new List<string>();
            }

            /// <summary>
            /// Membership is keyed by cn_id, so adding a connection that is already present does
            /// nothing.
            /// </summary>
            public void AddMember(MyConnectionObject cn)
            {
                lock (_lock_obj)
                {
                    var cnt0 = conn_list.Where(n => IsStrEqual(n.cn_id, cn.cn_id)).Count();
                    if (cnt0 > 0) return;
                    conn_list.Add(cn);
                }
            }

            public void RemoveMember(MyConnectionObject cn)
            {
                lock (_lock_obj)
                {
                    var cn0 = conn_list.Where(n => IsStrEqual(n.cn_id, cn.cn_id)).FirstOrDefault();
                    if (cn0 == null) return;
                    conn_list.Remove(cn0);
                }
            }

            public bool MemberExists(MyConnectionObject cn)
            {
                lock (_lock_obj)
                {
                    var cn0 = conn_list.Where(n => IsStrEqual(n.cn_id, cn.cn_id)).FirstOrDefault();
                    if (cn0 != null) return true;
                }
                return false;
            }

            /// <summary>
            /// Admin uids compare case-insensitively; blank uids and duplicates are ignored.
            /// </summary>
            public void AddAdmin(string admin_uid)
            {
                if (string.IsNullOrWhiteSpace(admin_uid)) return;

                lock (_lock_obj)
                {
                    var cnt0 = admin.Where(n => IsStrEqual(n, admin_uid)).Count();
                    if (cnt0 > 0) return;
                    admin.Add(admin_uid);
                }
            }

            /// <summary>
            /// Removes a single matching entry, if there is one.
            /// </summary>
            public void RemoveAdmin(string admin_uid)
            {
                if (string.IsNullOrWhiteSpace(admin_uid)) return;

                lock (_lock_obj)
                {
                    var cnt0 = admin.Where(n => IsStrEqual(n, admin_uid)).Count();
                    if (cnt0 == 0) return;
                    admin.Remove(admin.First(n => IsStrEqual(n, admin_uid)));
                }
            }

            /// <summary>
            /// A blank uid, such as a connection that never sent helo, is never an admin.
            /// </summary>
            public bool IsAdmin(string admin_uid)
            {
                if (string.IsNullOrWhiteSpace(admin_uid)) return false;

                lock (_lock_obj)
                {
                    var cnt0 = admin.Where(n => IsStrEqual(n, admin_uid)).Count();
                    return cnt0 > 0;
                }
            }
        }
        #endregion

        #region "AbortWSProcessException"
        /// <summary>
        /// Thrown by SendRawMsg when throw_ex is set, so ProcessWSRequest can tell a failed send to
        /// its own client apart from other errors.
        /// </summary>
        public class AbortWSProcessException : Exception
        {
            public AbortWSProcessException()
            {
            }
        }
        #endregion

        #region "SysAdminMsgObject"
        /// <summary>
        /// Record of one delivery queued for sys admin connections: who sent it, who received it,
        /// and the message as an object and as text. It is serialized whole for the admins.
        /// </summary>
        public class SysAdminMsgObject
        {
            public MyConnectionObject sender { get; set; }
            public MyConnectionObject[] recipient { get; set; }
            public MsgObject msg_obj { get; set; }
            public string msg_str { get; set; }
        }
        #endregion

    }
}
