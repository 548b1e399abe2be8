/*
 * Delivers messages to channel members, copies traffic to connected sys admins, and declares the
 * hooks an application sets to customise the handshake and command handling. Broadcast serializes
 * the message once and sends the same bytes to every connection in each target channel of the
 * sender's feed, except the sender. When anyone is in the sys admin channel, a record of each
 * delivery is queued to the thread pool and sent to the admins in the background.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.WebSockets;
using Newtonsoft.Json;
using Celestial;
using Celestial.Common;

namespace ajaxLib.Feed
{
    public partial class FeedBase : IHttpHandler
    {
        /// <summary>
        /// The feed this handler serves; it is stored on connections and channels so that lookups
        /// stay within one feed.
        /// </summary>
        public string feed_id { get; set; }

        /// <summary>
        /// Does nothing without outgoing_data. A bye or quit cmd removes the sender after delivery,
        /// which is how leaving closes the connection.
        /// </summary>
        public static async Task Broadcast(MsgObject o, MyConnectionObject me)
        {
            if (o == null) return;
            if (o.outgoing_data == null) return;

            var msg = ToJSON(o.outgoing_data);
            var buffer = new ArraySegment<byte>(Encoding.UTF8.GetBytes(msg));
            var is_bye_cmd = IsStrEqual(o.cmd, CMD_BYE) || IsStrEqual(o.cmd, CMD_QUIT);
            o.ValidateChannel();
            // to handle broadcast to default channel
            var allow_def_channel = AllowBroadcastToDefChannel();

            var has_sa = HasSysAdminOnline(); // need only cc the message if sys admin on-line only, to minimize processing

            // broadcast to specific channel, each channel is independent
            foreach (var ch_id in o.channel)
            {
                if (IsStrEqual(ch_id, CHANNEL_ID_DEFAULT) && !allow_def_channel) continue;

                ChannelObject ch = FindChannel(ch_id, me.feed_id);
                if (ch != null)
                {
                    MyConnectionObject[] l;
                    lock (_channel_lock_obj)
                    {
                        // Members are copied to an array so that sending, which can remove failing
                        // connections, happens outside the lock.
                        l = ch.conn_list.ToArray();
                    }
                    await DoBroadcast(l, o, me, buffer, msg);

                    if (has_sa)
                    {
                        CcSysAdminChannel(new SysAdminMsgObject()
                        {
                            sender = me,
                            recipient = l,
                            msg_obj = o,
                            msg_str = msg
                        });
                    }
                }
            }
            if (is_bye_cmd) RemoveConnection(me);
        }

        /// <summary>
        /// Sends one recipient after another; throw_ex is false, so a failing recipient is dropped
        /// without interrupting the rest.
        /// </summary>
        private static async Task DoBroadcast(MyConnectionObject[] l, MsgObject o, MyConnectionObject me, ArraySegment<byte> buffer, string msg)
        {
            foreach (var cn in l)
            {
                if (me != null && IsStrEqual(cn.cn_id, me.cn_id))
                    continue;

                await cn.SendRawMsg(buffer, throw_ex: false);
            }
        }

        /// <summary>
        /// True when the sys admin channel has at least one connection.
        /// </summary>
        private static bool HasSysAdminOnline()
        {
            lock (_channel_sa_lock_obj)
            {
                if (_channel_sa.conn_list != null && _channel_sa.conn_list.Count > 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static void CcSysAdminChannel(SysAdminMsgObject p)
        {
            // Runs on a pool thread, so the sender does not wait for admin delivery.
            ThreadPool.QueueUserWorkItem(DoCcSysAdminChannel, p);
        }

        private static void DoCcSysAdminChannel(Object state)
        {
            ArraySegment<byte> buffer;
            var sa_msg = state as SysAdminMsgObject;
            if (sa_msg == null) return;
            MyConnectionObject[] l;
            lock (_channel_sa_lock_obj)
            {
                l = _channel_sa.conn_list.ToArray();
            }
            // The whole SysAdminMsgObject is serialized; JsonIgnore keeps each connection's socket
            // and token out of it.
            buffer = new ArraySegment<byte>(Encoding.UTF8.GetBytes(ToJSON(sa_msg)));
            foreach (var sa in l)
            {
                // Each admin send runs as its own task and is not awaited.
                Task.Run(async () =>
                {
                    await sa.SendRawMsg(buffer, throw_ex: false);
                });
            }
            if (OnCcSysAdmin != null)
            {
                try
                {
                    // Exceptions from the hook are swallowed so they do not escape the pool
                    // thread.
                    OnCcSysAdmin(sa_msg);
                }
                catch { }
            }
        }

        /// <summary>
        /// Used when ws_origin_gate_control is 2; it must set msg to "ok" to allow the handshake.
        /// </summary>
        public static Action<ArgsObject> OnCheckOrigin;
        /// <summary>
        /// Runs on every request when set; anything other than msg "ok" rejects with 401.
        /// </summary>
        public static Action<ArgsObject> OnSecurityCheckpoint;
        /// <summary>
        /// Must set msg to "ok" and put the session id in data; otherwise the Cookie header is not
        /// used and a random id is assigned.
        /// </summary>
        public static Action<ArgsObject> OnExtractSessID;
        /// <summary>
        /// Sees each complete message before dispatch, binary ones included.
        /// </summary>
        public static Action<IncomingMsgObject> OnPreProcessIncomingRequest;
        /// <summary>
        /// Runs inside each handler after validation and before any state change.
        /// </summary>
        public static Action<IncomingMsgObject> OnProcessCmd;
        /// <summary>
        /// Receives each sys admin copy on a pool thread.
        /// </summary>
        public static Action<SysAdminMsgObject> OnCcSysAdmin;
    }
}
