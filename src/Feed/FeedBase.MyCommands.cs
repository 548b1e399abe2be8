/*
 * Defines the command and action names, the reserved channel ids and types, and the status
 * strings, and implements the pipeline for one received WebSocket message.
 * DoProcessIncomingRequest hands binary frames straight to the OnPreProcessIncomingRequest hook.
 * Text frames are parsed as JSON, checked for a cmd and passed to that hook. They are then
 * dispatched on cmd, and for channel on axn, to one DoCmd_ handler. Each handler validates its
 * input and reports failures directly. It then runs OnProcessCmd and ReplyToCaller, stops if
 * should_continue was cleared, and only then changes state, replies and possibly broadcasts.
 */
#define DEBUG
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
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
        /// Values of cmd; bye and quit are handled by the same handler.
        /// </summary>
        public const string CMD_HELO = "helo";
        public const string CMD_BYE = "bye";
        public const string CMD_QUIT = "quit";
        public const string CMD_ECHO = "echo";
        public const string CMD_CHAT = "chat";
        public const string CMD_MY_STATUS = "my-status";
        public const string CMD_CHANNEL = "channel";

        /// <summary>
        /// Values of axn when cmd is channel.
        /// </summary>
        public const string AXN_CHANNEL_CREATE = "create";
        public const string AXN_CHANNEL_DELETE = "delete";
        public const string AXN_CHANNEL_LIST = "list";
        public const string AXN_CHANNEL_JOIN = "join";
        public const string AXN_CHANNEL_LEAVE = "leave";
        public const string AXN_CHANNEL_ADMIN_ADD = "admin-add";
        public const string AXN_CHANNEL_ADMIN_DELETE = "admin-delete";
        public const string AXN_CHANNEL_ADMIN_LIST = "admin-list";
        public const string AXN_CHANNEL_MEMBER_ADD = "member-add";
        public const string AXN_CHANNEL_MEMBER_DELETE = "member-delete";
        public const string AXN_CHANNEL_MEMBER_LIST = "member-list";

        /// <summary>
        /// Ids of the channel created at start-up and of the sys admin channel; channel delete
        /// refuses both.
        /// </summary>
        public const string CHANNEL_ID_DEFAULT = "$default";
        public const string CHANNEL_ID_SYS_ADM = "$sys_adm";
        /// <summary>
        /// Values of channel_type_id. Only type 0 appears in channel list, and type 101 cannot be
        /// deleted.
        /// </summary>
        public const int CHANNEL_TYPE_PUBLIC = 0;
        public const int CHANNEL_TYPE_PRIVATE = 1;
        public const int CHANNEL_TYPE_SYSTEM = 101;

        /// <summary>
        /// Status strings placed in OutgoingMsgObject.msg.
        /// </summary>
        public const string MSG_OK = "ok";
        public const string MSG_FAILED = "failed";

        /// <summary>
        /// Handles one fully reassembled message from the receive loop. Replies go to cn, and
        /// buffer holds the message bytes. receive_result tells whether the message is binary or
        /// text.
        /// </summary>
        private static async Task DoProcessIncomingRequest(MyConnectionObject cn, IncomingMsgObject incoming_msg, ByteArray buffer, WebSocketReceiveResult receive_result)
        {
            // Counts every complete message, including ones rejected below.
            cn.UpdateLastAccessOn();

            MsgObject msg_obj = null;
            // Binary frames are not parsed. Unless OnPreProcessIncomingRequest fills
            // incoming_msg.msg, nothing is replied or broadcast.
            if (receive_result.MessageType == WebSocketMessageType.Binary)
            {
                incoming_msg.raw_msg_bin = buffer;
                if (OnPreProcessIncomingRequest != null)
                {
                    OnPreProcessIncomingRequest(incoming_msg);
                }

                if (incoming_msg.msg != null)
                {
                    msg_obj = incoming_msg.msg.Clone();
                    await cn.ReplyToCaller(incoming_msg, msg_obj);
                    if (incoming_msg.msg.broadcast)
                    {
                        await Broadcast(msg_obj, cn);
                    }
                }
                return;
            }

            if (receive_result.MessageType == WebSocketMessageType.Text)
            {
                // The text is taken out as a string before buffer goes back to the pool.
                var x0 = buffer.ToString();
                ByteArrayPool.ReturnSpace(buffer);
                // An empty or whitespace-only frame gets an error reply; SendMsg gets null as the
                // message object because nothing was parsed.
                if (string.IsNullOrWhiteSpace(x0))
                {
                    x0 = "data cannot be blank";
                    incoming_msg.SetOutgoingMsg(x0);
                    x0 = ToJSON(incoming_msg.msg.outgoing_data);
                    await cn.SendMsg(null, x0);
                    return;
                }
                incoming_msg.ParseMsg(x0);

                // cmd is checked before ValidateChannel and the hooks, so a request without it
                // never reaches them.
                if (string.IsNullOrWhiteSpace(incoming_msg.msg.cmd))
                {
                    var x1 = "cmd param cannot be blank";
                    incoming_msg.SetOutgoingMsg(x1);
                    x1 = ToJSON(incoming_msg.msg.outgoing_data);
                    await cn.SendMsg(incoming_msg.msg.Clone(), x1);
                    return;
                }
                // From here on msg.channel holds at least one trimmed id, defaulting to $default.
                incoming_msg.msg.ValidateChannel();

                if (OnPreProcessIncomingRequest != null)
                {
                    OnPreProcessIncomingRequest(incoming_msg);
                }

                msg_obj = incoming_msg.msg.Clone();
                await cn.ReplyToCaller(incoming_msg, msg_obj);
                // A pre-process hook can answer the request itself and clear should_continue to
                // skip the built-in command.
                if (!incoming_msg.should_continue) return;

                // With ws_disable_default_handler on, built-in commands never run; only a message
                // marked broadcast is forwarded, using the clone taken after the hook.
                if (DisableDefaultHandler())
                {
                    if (incoming_msg.msg.broadcast)
                    {
                        await Broadcast(msg_obj, cn);
                    }
                    return;
                }

                // The comparison is case-insensitive and the first matching branch wins.
                if (IsStrEqual(incoming_msg.msg.cmd, CMD_HELO))
                {
                    await DoCmd_helo(cn, incoming_msg);
                }
                else if (IsStrEqual(incoming_msg.msg.cmd, CMD_ECHO))
                {
                    await DoCmd_echo(cn, incoming_msg);
                }
                else if (IsStrEqual(incoming_msg.msg.cmd, CMD_BYE) || IsStrEqual(incoming_msg.msg.cmd, CMD_QUIT))
                {
                    await DoCmd_bye(cn, incoming_msg);
                }
                else if (IsStrEqual(incoming_msg.msg.cmd, CMD_CHAT))
                {
                    await DoCmd_chat(cn, incoming_msg);
                }
                else if (IsStrEqual(incoming_msg.msg.cmd, CMD_MY_STATUS))
                {
                    await DoCmd_my_status(cn, incoming_msg);
                }
                else if (IsStrEqual(incoming_msg.msg.cmd, CMD_CHANNEL))
                {
                    if (IsStrEqual(incoming_msg.msg.axn, AXN_CHANNEL_CREATE))
                    {
                        await DoCmd_channel_create(cn, incoming_msg);
                    }
                    else if (IsStrEqual(incoming_msg.msg.axn, AXN_CHANNEL_DELETE))
                    {
                        await DoCmd_channel_delete(cn, incoming_msg);
                    }
                    else if (IsStrEqual(incoming_msg.msg.axn, AXN_CHANNEL_LIST))
                    {
                        await DoCmd_channel_list(cn, incoming_msg);
                    }
                    else if (IsStrEqual(incoming_msg.msg.axn, AXN_CHANNEL_JOIN))
                    {
                        await DoCmd_channel_join(cn, incoming_msg);
                    }
                    else if (IsStrEqual(incoming_msg.msg.axn, AXN_CHANNEL_LEAVE))
                    {
                        await DoCmd_channel_leave(cn, incoming_msg);
                    }
                    else if (IsStrEqual(incoming_msg.msg.axn, AXN_CHANNEL_MEMBER_ADD))
                    {
                        await DoCmd_channel_admin_member_add(cn, incoming_msg);
                    }
                    else if (IsStrEqual(incoming_msg.msg.axn, AXN_CHANNEL_MEMBER_DELETE))
                    {
                        await DoCmd_channel_admin_member_delete(cn, incoming_msg);
                    }
                    else if (IsStrEqual(incoming_msg.msg.axn, AXN_CHANNEL_MEMBER_LIST))
                    {
                        await DoCmd_channel_admin_member_list(cn, incoming_msg);
                    }
                    else if (IsStrEqual(incoming_msg.msg.axn, AXN_CHANNEL_ADMIN_ADD))
                    {
                        await DoCmd_channel_admin_add(cn, incoming_msg);
                    }
                    else if (IsStrEqual(incoming_msg.msg.axn, AXN_CHANNEL_ADMIN_DELETE))
                    {
                        await DoCmd_channel_admin_delete(cn, incoming_msg);
                    }
                    else if (IsStrEqual(incoming_msg.msg.axn, AXN_CHANNEL_ADMIN_LIST))
                    {
                        await DoCmd_channel_admin_list(cn, incoming_msg);
                    }
                    else
                    {
                        // Unknown axn values under channel get an error reply rather than being
                        // ignored.
                        var s2 = "Sorry. Unknown action.";
                        incoming_msg.SetOutgoingMsg(s2);
                        s2 = ToJSON(incoming_msg.msg.outgoing_data);
                        await cn.SendMsg(incoming_msg.msg.Clone(), s2);
                    }
                }
                else
                {
                    // Any cmd not listed above gets this reply.
                    var s2 = "Sorry. Unknown command.";
                    incoming_msg.SetOutgoingMsg(s2);
                    s2 = ToJSON(incoming_msg.msg.outgoing_data);
                    await cn.SendMsg(incoming_msg.msg.Clone(), s2);
                }
            }
        }

        /// <summary>
        /// Takes the caller's uid from data, adds the connection to each channel listed in the
        /// request and announces it. data must be non-empty, and its trimmed text must be non-blank
        /// and at most 50 characters; e.g. "  bob " is stored as "bob".
        /// </summary>
        private static async Task DoCmd_helo(MyConnectionObject cn, IncomingMsgObject incoming_msg)
        {
            if (incoming_msg.msg.data == null || ToStr(incoming_msg.msg.data).Length == 0)
            {
                var s0 = "data param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(incoming_msg.msg.Clone(), s0);
                return;
            }

            // data may be any JSON value; its ToString text becomes the uid.
            cn.uid = ToStr(incoming_msg.msg.data).Trim();
            if (string.IsNullOrWhiteSpace(cn.uid))
            {
                var s0 = "uid cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(incoming_msg.msg.Clone(), s0);
                return;
            }
            if (cn.uid.Length > 50)
            {
                var s0 = "Max length of uid is 50 characters";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(incoming_msg.msg.Clone(), s0);
                return;
            }

            var msg_obj = incoming_msg.msg.Clone();
            // Channels are looked up in the caller's feed. At the first missing channel the
            // handler stops, and channels earlier in the list keep the membership already added.
            foreach (var ch_id in incoming_msg.msg.channel)
            {
                var ch = FindChannel(ch_id, cn.feed_id);
                if (ch == null)
                {
                    incoming_msg.SetOutgoingMsg("The channel does not exist");
                    var s0 = ToJSON(incoming_msg.msg.outgoing_data);
                    await cn.SendMsg(msg_obj, s0);
                    return;
                }
                ch.AddMember(cn);
            }
            // The text, e.g. "bob has come online", becomes outgoing_data, and ReplyToCaller and
            // Broadcast send it.
            incoming_msg.SetOutgoingMsg(cn.uid + " has come online");

            // The hook step shared by all handlers: flags are reset, OnProcessCmd may edit the
            // message or flags, ReplyToCaller answers only if the hook set reply_to_caller, and a
            // cleared should_continue stops here.
            incoming_msg.ResetForCmdProcess();
            if (OnProcessCmd != null)
            {
                OnProcessCmd(incoming_msg);
            }

            msg_obj = incoming_msg.msg.Clone();
            await cn.ReplyToCaller(incoming_msg, msg_obj);
            if (!incoming_msg.should_continue) return;

            // Goes to the other members of the listed channels; Broadcast skips the sender.
            await Broadcast(msg_obj, cn);
        }

        /// <summary>
        /// Announces the caller's departure with the current time and marks the connection for
        /// closing. broadcast is preset to true before the hook, so OnProcessCmd can turn the
        /// announcement off. Clearing should_continue instead keeps the connection open.
        /// </summary>
        private static async Task DoCmd_bye(MyConnectionObject cn, IncomingMsgObject incoming_msg)
        {
            incoming_msg.SetOutgoingMsg(cn.uid + " has left at " + DateTime.Now.ToLongTimeString());

            incoming_msg.ResetForCmdProcess();
            incoming_msg.msg.broadcast = true;
            if (OnProcessCmd != null)
            {
                OnProcessCmd(incoming_msg);
            }

            if (!incoming_msg.should_continue) return;

            if (incoming_msg.msg.broadcast)
            {
                // Because cmd is bye or quit, Broadcast also removes and disposes this connection
                // after sending.
                await Broadcast(incoming_msg.msg.Clone(), cn);
            }
            // Makes the receive loop in ProcessWSRequest exit and remove the connection, even when
            // no broadcast happened.
            incoming_msg.kill_connection = true;
        }

        /// <summary>
        /// Sends data back to the caller only; e.g. data "hi" yields "You sent: hi at " followed by
        /// the time. Null data and whitespace-only text are rejected separately with the same
        /// message.
        /// </summary>
        private static async Task DoCmd_echo(MyConnectionObject cn, IncomingMsgObject incoming_msg)
        {
            var msg_obj = incoming_msg.msg.Clone();
            string s0;
            if (incoming_msg.msg.data == null)
            {
                s0 = "data param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }
            s0 = ToStr(incoming_msg.msg.data);
            if (string.IsNullOrWhiteSpace(s0))
            {
                s0 = "data param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }
            s0 = "You sent: " + s0 + " at " + DateTime.Now.ToLongTimeString();
            incoming_msg.SetOutgoingMsg(s0);
            // The reply text is serialized before OnProcessCmd runs, so hook changes to
            // outgoing_data do not alter what is sent, and should_continue is not checked in this
            // handler.
            s0 = ToJSON(incoming_msg.msg.outgoing_data);

            incoming_msg.ResetForCmdProcess();
            if (OnProcessCmd != null)
            {
                OnProcessCmd(incoming_msg);
            }

            incoming_msg.reply_to_caller = true;
            msg_obj = incoming_msg.msg.Clone();
            await cn.SendMsg(msg_obj, s0);
        }

        /// <summary>
        /// Relays chat text to the listed channels. Each listed channel must exist in the caller's
        /// feed, and the caller must be an admin or a member of each; the first failure ends the
        /// request. On success the caller gets OK and the other members get an
        /// OutgoingChatMsgObject with sender and text.
        /// </summary>
        private static async Task DoCmd_chat(MyConnectionObject cn, IncomingMsgObject incoming_msg)
        {
            var msg_obj = incoming_msg.msg.Clone();
            string s0;
            if (incoming_msg.msg.data == null)
            {
                s0 = "data param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            s0 = ToStr(incoming_msg.msg.data);
            if (string.IsNullOrWhiteSpace(s0))
            {
                s0 = "data param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            // ValidateChannel already ran in the dispatcher, so this list holds at least one id,
            // $default when none was given.
            if (incoming_msg.msg.channel != null && incoming_msg.msg.channel.Count() > 0)
            {
                foreach (var ch_id in incoming_msg.msg.channel)
                {
                    var ch = FindChannel(ch_id, cn.feed_id);
                    if (ch == null)
                    {
                        s0 = "Invalid channel";
                        incoming_msg.SetOutgoingMsg(s0);
                        s0 = ToJSON(incoming_msg.msg.outgoing_data);
                        await cn.SendMsg(msg_obj, s0);
                        return;
                    }
                    // Admins may post to a channel without being in its connection list.
                    if (ch.IsAdmin(cn.uid) == false)
                    {
                        // member can send message only after joined
                        if (ch.MemberExists(cn) == false)
                        {
                            s0 = "You have not joined channel " + ch_id;
                            incoming_msg.SetOutgoingMsg(s0);
                            s0 = ToJSON(incoming_msg.msg.outgoing_data);
                            await cn.SendMsg(msg_obj, s0);
                            return;
                        }
                    }
                }
            }

            var chat_resp = new OutgoingChatMsgObject
            {
                msg = s0,
                sender = cn.uid
            };
            // Typed payload, so clients read data.sender and data.msg.
            incoming_msg.SetOutgoingData(chat_resp);

            incoming_msg.ResetForCmdProcess();
            if (OnProcessCmd != null)
            {
                OnProcessCmd(incoming_msg);
            }

            msg_obj = incoming_msg.msg.Clone();
            await cn.ReplyToCaller(incoming_msg, msg_obj);
            if (!incoming_msg.should_continue) return;

            // The caller gets only OK unless a hook set reply_to_caller above, in which case it
            // already received the chat too.
            await cn.SendOK(msg_obj);
            await Broadcast(msg_obj, cn);
        }

        /// <summary>
        /// Returns the connection's timestamps, joined channel ids and request count; the envelope
        /// has no channel field.
        /// </summary>
        private static async Task DoCmd_my_status(MyConnectionObject cn, IncomingMsgObject incoming_msg)
        {
            incoming_msg.SetOutgoingRawData(cn.GetMyStatus());
            incoming_msg.ResetForCmdProcess();
            if (OnProcessCmd != null)
            {
                OnProcessCmd(incoming_msg);
            }

            var msg_obj = incoming_msg.msg.Clone();
            await cn.ReplyToCaller(incoming_msg, msg_obj);
            if (!incoming_msg.should_continue) return;

            var s0 = ToJSON(incoming_msg.msg.outgoing_data);
            await cn.SendMsg(msg_obj, s0);
        }

        /// <summary>
        /// data holds a channel description in JSON, either as a nested object, whose ToString
        /// yields its JSON text, or as a JSON string. id is required, trimmed and at most 50
        /// characters, and must be unused in this feed. The feed must also be below MaxChannel. On
        /// success the caller becomes an admin and the first member.
        /// </summary>
        private static async Task DoCmd_channel_create(MyConnectionObject cn, IncomingMsgObject incoming_msg)
        {
            var msg_obj = incoming_msg.msg.Clone();
            if (incoming_msg.msg.data == null)
            {
                var s0 = "data param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            if (string.IsNullOrWhiteSpace(ToStr(incoming_msg.msg.data)))
            {
                var s0 = "data param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            // Fields other than id, such as description, channel_type_id and any admin list, are
            // kept as data supplied them.
            var ch0 = JsonConvert.DeserializeObject<ChannelObject>(ToStr(incoming_msg.msg.data));
            if (string.IsNullOrWhiteSpace(ch0.id))
            {
                var s0 = "id param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            ch0.id = ch0.id.Trim();
            if (ch0.id.Length > 50)
            {
                var s0 = "Max length of channel ID is 50 characters";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(incoming_msg.msg.Clone(), s0);
                return;
            }

            var ch2 = FindChannel(ch0.id, cn.feed_id);
            if (ch2 != null)
            {
                var s0 = "The channel ID already exist";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            // check Max channel
            var cnt0 = GetChannelCount(cn.feed_id);
            // Example: with ws_max_channel at 1000 and 1000 channels not closing in this feed,
            // counting any reserved ones that belong to it, creation is refused.
            if (cnt0 >= MaxChannel())
            {
                var s0 = "Already reached the maximum of channel";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            incoming_msg.ResetForCmdProcess();
            if (OnProcessCmd != null)
            {
                OnProcessCmd(incoming_msg);
            }

            msg_obj = incoming_msg.msg.Clone();
            await cn.ReplyToCaller(incoming_msg, msg_obj);
            if (!incoming_msg.should_continue) return;

            // The creator's uid is appended to whatever admin list data supplied.
            ch0.admin.Add(cn.uid);
            ch0.feed_id = cn.feed_id;
            AddChannel(ch0);
            // Membership is recorded on both sides, the channel's conn_list and the connection's
            // channel_id; RemoveConnection later uses the latter to detach it.
            ch0.AddMember(cn);
            cn.JoinChannel(ch0);

            await cn.SendOK(msg_obj);
        }

        /// <summary>
        /// Deletes the channel named by data.id in the caller's feed. The $default and $sys_adm ids
        /// are refused by name and any system-type channel by type, both with "access_deny";
        /// otherwise only an admin of that channel may delete it.
        /// </summary>
        private static async Task DoCmd_channel_delete(MyConnectionObject cn, IncomingMsgObject incoming_msg)
        {
            var msg_obj = incoming_msg.msg.Clone();
            if (incoming_msg.msg.data == null)
            {
                var s0 = "data param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }
            if (string.IsNullOrWhiteSpace(ToStr(incoming_msg.msg.data)))
            {
                var s0 = "data param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            var ch0 = JsonConvert.DeserializeObject<ChannelObject>(ToStr(incoming_msg.msg.data));
            if (string.IsNullOrWhiteSpace(ch0.id))
            {
                var s0 = "id param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }
            ch0.id = ch0.id.Trim();
            if (IsStrEqual(ch0.id, CHANNEL_ID_DEFAULT) || IsStrEqual(ch0.id, CHANNEL_ID_SYS_ADM))
            {
                // cannot delete these two channels
                var s0 = "access_deny";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            var ch2 = FindChannel(ch0.id, cn.feed_id);
            if (ch2 == null)
            {
                var s0 = "The channel does not exist";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }
            if (ch2.channel_type_id == CHANNEL_TYPE_SYSTEM)
            {
                var s0 = "access_deny";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }
            if (!ch2.IsAdmin(cn.uid))
            {
                var s0 = "This function is for channel admin only";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            incoming_msg.ResetForCmdProcess();
            if (OnProcessCmd != null)
            {
                OnProcessCmd(incoming_msg);
            }

            msg_obj = incoming_msg.msg.Clone();
            await cn.ReplyToCaller(incoming_msg, msg_obj);
            if (!incoming_msg.should_continue) return;

            // RemoveChannel hides the channel at once and strips its id from every member
            // connection; members get no notice.
            RemoveChannel(ch2);
            await cn.SendOK(msg_obj);
        }

        /// <summary>
        /// Lists public channels only, each with id, description, admins and current connection
        /// count. The snapshot is taken under the channel-list lock, and this loop does not filter
        /// on feed_id.
        /// </summary>
        private static async Task DoCmd_channel_list(MyConnectionObject cn, IncomingMsgObject incoming_msg)
        {
            var z0 = new List<ChannelObjectBase>();
            lock (_channel_lock_obj)
            {
                foreach (var n in _channel_list)
                {
                    if (n.channel_type_id != CHANNEL_TYPE_PUBLIC) continue;
                    ChannelObjectBase y0 = new ChannelObjectBase();
                    y0.id = n.id;
                    y0.description = n.description;
                    // This is the channel's own admin list, not a copy.
                    y0.admin = n.admin;
                    y0.member_count = n.conn_list.Count;
                    z0.Add(y0);
                }
            }
            incoming_msg.SetOutgoingRawData(z0);
            incoming_msg.ResetForCmdProcess();
            if (OnProcessCmd != null)
            {
                OnProcessCmd(incoming_msg);
            }

            var msg_obj = incoming_msg.msg.Clone();
            await cn.ReplyToCaller(incoming_msg, msg_obj);
            if (!incoming_msg.should_continue) return;

            var s0 = ToJSON(incoming_msg.msg.outgoing_data);
            await cn.SendMsg(msg_obj, s0);
        }

        /// <summary>
        /// Adds the caller to the channel named by data.id. A missing channel, or a caller that is
        /// already a member, gets an error reply.
        /// </summary>
        private static async Task DoCmd_channel_join(MyConnectionObject cn, IncomingMsgObject incoming_msg)
        {
            var msg_obj = incoming_msg.msg.Clone();
            if (incoming_msg.msg.data == null)
            {
                var s0 = "data param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }
            if (string.IsNullOrWhiteSpace(ToStr(incoming_msg.msg.data)))
            {
                var s0 = "data param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            var ch0 = JsonConvert.DeserializeObject<ChannelObject>(ToStr(incoming_msg.msg.data));
            if (string.IsNullOrWhiteSpace(ch0.id))
            {
                var s0 = "id param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            ch0.id = ch0.id.Trim();
            var ch2 = FindChannel(ch0.id, cn.feed_id);
            if (ch2 == null)
            {
                var s0 = "The channel does not exist";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            if (ch2.MemberExists(cn))
            {
                var s0 = "Already joined";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            incoming_msg.ResetForCmdProcess();
            if (OnProcessCmd != null)
            {
                OnProcessCmd(incoming_msg);
            }

            msg_obj = incoming_msg.msg.Clone();
            await cn.ReplyToCaller(incoming_msg, msg_obj);
            if (!incoming_msg.should_continue) return;

            // Membership is recorded on the channel and on the connection, and the caller gets OK
            // before the others are told.
            ch2.AddMember(cn);
            cn.JoinChannel(ch2);
            await cn.SendOK(msg_obj);

            // reset msg object after send OK to local member
            incoming_msg.Reset();
            // A fresh MsgObject targets only the joined channel, so the notice does not follow the
            // original request's channel list or cmd; request_id is kept so the client can still
            // match it.
            incoming_msg.msg = new MsgObject();
            incoming_msg.msg.channel = new string[] { ch2.id };
            incoming_msg.msg.request_id = msg_obj.request_id;
            incoming_msg.SetOutgoingMsg(cn.uid + " has joined the channel");
            // Other members, not the joiner, receive "<uid> has joined the channel".
            await Broadcast(incoming_msg.msg.Clone(), cn);
        }

        /// <summary>
        /// Counterpart of join: the caller must currently be a member. It is removed on both sides
        /// and gets OK, and the remaining members are told that it left.
        /// </summary>
        private static async Task DoCmd_channel_leave(MyConnectionObject cn, IncomingMsgObject incoming_msg)
        {
            var msg_obj = incoming_msg.msg.Clone();
            if (incoming_msg.msg.data == null)
            {
                var s0 = "data param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }
            if (string.IsNullOrWhiteSpace(ToStr(incoming_msg.msg.data)))
            {
                var s0 = "data param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            var ch0 = JsonConvert.DeserializeObject<ChannelObject>(ToStr(incoming_msg.msg.data));
            if (string.IsNullOrWhiteSpace(ch0.id))
            {
                var s0 = "id param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            ch0.id = ch0.id.Trim();
            var ch2 = FindChannel(ch0.id, cn.feed_id);
            if (ch2 == null)
            {
                var s0 = "The channel does not exist";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            // Only membership is checked, so an admin who is not in conn_list also gets "Already
            // left".
            if (ch2.MemberExists(cn) == false)
            {
                var s0 = "Already left";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            incoming_msg.ResetForCmdProcess();
            if (OnProcessCmd != null)
            {
                OnProcessCmd(incoming_msg);
            }

            msg_obj = incoming_msg.msg.Clone();
            await cn.ReplyToCaller(incoming_msg, msg_obj);
            if (!incoming_msg.should_continue) return;

            ch2.RemoveMember(cn);
            cn.LeaveChannel(ch2);
            await cn.SendOK(msg_obj);

            // reset msg object after send OK to local member
            incoming_msg.Reset();
            incoming_msg.msg = new MsgObject();
            incoming_msg.msg.channel = new string[] { ch2.id };
            incoming_msg.msg.request_id = msg_obj.request_id;
            incoming_msg.SetOutgoingMsg(cn.uid + " has left the channel");
            await Broadcast(incoming_msg.msg.Clone(), cn);
        }

        /// <summary>
        /// data carries id and an admin list of uids to grant. The channel must exist, the list
        /// must be non-empty, and the caller must already be an admin of that channel. Uids are
        /// added whether or not anyone with them is connected; AddAdmin skips blanks and
        /// duplicates.
        /// </summary>
        private static async Task DoCmd_channel_admin_add(MyConnectionObject cn, IncomingMsgObject incoming_msg)
        {
            var msg_obj = incoming_msg.msg.Clone();
            if (incoming_msg.msg.data == null)
            {
                var s0 = "data param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }
            if (string.IsNullOrWhiteSpace(ToStr(incoming_msg.msg.data)))
            {
                var s0 = "data param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            var ch0 = JsonConvert.DeserializeObject<ChannelObject>(ToStr(incoming_msg.msg.data));
            if (string.IsNullOrWhiteSpace(ch0.id))
            {
                var s0 = "id param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            ch0.id = ch0.id.Trim();
            var ch2 = FindChannel(ch0.id, cn.feed_id);
            if (ch2 == null)
            {
                var s0 = "Channel does not exist";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }
            if (ch0.admin == null || ch0.admin.Count == 0)
            {
                var s0 = "admin param is missing";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            if (!ch2.IsAdmin(cn.uid))
            {
                var s0 = "This function is for channel admin only";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            incoming_msg.ResetForCmdProcess();
            if (OnProcessCmd != null)
            {
                OnProcessCmd(incoming_msg);
            }

            msg_obj = incoming_msg.msg.Clone();
            await cn.ReplyToCaller(incoming_msg, msg_obj);
            if (!incoming_msg.should_continue) return;

            // Each listed uid is granted on its own; the single OK below follows the whole loop.
            foreach (var adm in ch0.admin)
            {
                ch2.AddAdmin(adm);
            }
            await cn.SendOK(msg_obj);
        }

        /// <summary>
        /// Same input and checks as admin-add, but each listed uid is revoked. Nothing here stops
        /// the caller from removing itself or every admin; after that, every admin-only action on
        /// the channel is refused.
        /// </summary>
        private static async Task DoCmd_channel_admin_delete(MyConnectionObject cn, IncomingMsgObject incoming_msg)
        {
            var msg_obj = incoming_msg.msg.Clone();
            if (incoming_msg.msg.data == null)
            {
                var s0 = "data param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }
            if (string.IsNullOrWhiteSpace(ToStr(incoming_msg.msg.data)))
            {
                var s0 = "data param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            var ch0 = JsonConvert.DeserializeObject<ChannelObject>(ToStr(incoming_msg.msg.data));
            if (string.IsNullOrWhiteSpace(ch0.id))
            {
                var s0 = "id param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            ch0.id = ch0.id.Trim();
            var ch2 = FindChannel(ch0.id, cn.feed_id);
            if (ch2 == null)
            {
                var s0 = "Channel does not exist";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }
            if (ch0.admin == null || ch0.admin.Count == 0)
            {
                var s0 = "admin param is missing";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            if (!ch2.IsAdmin(cn.uid))
            {
                var s0 = "This function is for channel admin only";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            incoming_msg.ResetForCmdProcess();
            if (OnProcessCmd != null)
            {
                OnProcessCmd(incoming_msg);
            }

            msg_obj = incoming_msg.msg.Clone();
            await cn.ReplyToCaller(incoming_msg, msg_obj);
            if (!incoming_msg.should_continue) return;

            foreach (var adm in ch0.admin)
            {
                ch2.RemoveAdmin(adm);
            }
            await cn.SendOK(msg_obj);
        }

        /// <summary>
        /// Returns the admin uids of the channel named by data.id. No admin or membership check is
        /// made, so any connection in the feed can read them.
        /// </summary>
        private static async Task DoCmd_channel_admin_list(MyConnectionObject cn, IncomingMsgObject incoming_msg)
        {
            var msg_obj = incoming_msg.msg.Clone();
            if (incoming_msg.msg.data == null)
            {
                var s0 = "data param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }
            if (string.IsNullOrWhiteSpace(ToStr(incoming_msg.msg.data)))
            {
                var s0 = "data param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            var ch0 = JsonConvert.DeserializeObject<ChannelObject>(ToStr(incoming_msg.msg.data));
            if (string.IsNullOrWhiteSpace(ch0.id))
            {
                var s0 = "id param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            ch0.id = ch0.id.Trim();
            var ch2 = FindChannel(ch0.id, cn.feed_id);
            if (ch2 == null)
            {
                var s0 = "Channel does not exist";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            // The channel's live admin list is passed along and serialized later by ToJSON.
            incoming_msg.SetOutgoingRawData(ch2.admin);
            incoming_msg.ResetForCmdProcess();
            if (OnProcessCmd != null)
            {
                OnProcessCmd(incoming_msg);
            }

            msg_obj = incoming_msg.msg.Clone();
            await cn.ReplyToCaller(incoming_msg, msg_obj);
            if (!incoming_msg.should_continue) return;

            var s = ToJSON(incoming_msg.msg.outgoing_data);
            await cn.SendMsg(msg_obj, s);
        }

        /// <summary>
        /// Lets a channel admin add connected users. The channel comes from the request's channel
        /// field rather than from data, and data supplies a uid list. Each uid resolves to the
        /// first connection in the feed that has it. Found users are added and announced, and
        /// missing ones are reported together with MSG_FAILED.
        /// </summary>
        private static async Task DoCmd_channel_admin_member_add(MyConnectionObject cn, IncomingMsgObject incoming_msg)
        {
            var msg_obj = incoming_msg.msg.Clone();
            if (incoming_msg.msg.data == null)
            {
                var s0 = "data param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }
            if (string.IsNullOrWhiteSpace(ToStr(incoming_msg.msg.data)))
            {
                var s0 = "data param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            incoming_msg.msg.ValidateChannel();
            // Only the first channel is used; with none given, ValidateChannel yields $default.
            var channel_id = incoming_msg.msg.channel[0];
            if (string.IsNullOrWhiteSpace(channel_id))
            {
                var s0 = "channel param is missing";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }
            channel_id = channel_id.Trim();

            var ch0 = JsonConvert.DeserializeObject<ChannelObject>(ToStr(incoming_msg.msg.data));
            if (ch0.uid == null || ch0.uid.Count == 0)
            {
                var s0 = "uid param is missing";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            var ch2 = FindChannel(channel_id, cn.feed_id);
            if (ch2 == null)
            {
                var s0 = "Channel does not exist";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            if (!ch2.IsAdmin(cn.uid))
            {
                var s0 = "This function is for channel admin only";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            incoming_msg.ResetForCmdProcess();
            if (OnProcessCmd != null)
            {
                OnProcessCmd(incoming_msg);
            }

            msg_obj = incoming_msg.msg.Clone();
            await cn.ReplyToCaller(incoming_msg, msg_obj);
            if (!incoming_msg.should_continue) return;

            List<string> uid_not_found = new List<string>();
            foreach (var uid in ch0.uid)
            {
                // Only online users can be added; a uid with no connection in this feed counts as
                // not found.
                var cn2 = FindConnectionByUID(uid, cn.feed_id);
                if (cn2 != null)
                {
                    ch2.AddMember(cn2);
                    cn2.JoinChannel(ch2);

                    // Each notice rebuilds incoming_msg.msg, so after the loop it targets ch2 and
                    // carries the original request_id.
                    incoming_msg.Reset();
                    incoming_msg.msg = new MsgObject();
                    incoming_msg.msg.channel = new string[] { ch2.id };
                    incoming_msg.msg.request_id = msg_obj.request_id;
                    incoming_msg.SetOutgoingMsg(cn2.uid + " has been added to the channel");
                    // Broadcast excludes only the caller, so the added user receives the notice
                    // too.
                    await Broadcast(incoming_msg.msg.Clone(), cn);
                }
                else
                {
                    uid_not_found.Add(uid);
                }
            }
            if (uid_not_found.Count == 0)
            {
                await cn.SendOK(msg_obj);
            }
            else
            {
                // Example: uids ["amy","bo"] with only amy online adds amy and replies failed with
                // "The member does not exists: bo".
                var s0 = string.Empty;
                foreach (var u in uid_not_found)
                {
                    if (s0.Length > 0) s0 += ", ";
                    s0 += u;
                }
                incoming_msg.SetOutgoingMsg("The member does not exists: " + s0, MSG_FAILED);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
            }
        }

        /// <summary>
        /// Removal counterpart of member-add, with the same checks. A uid counts as not found only
        /// when no connection in the feed has it. A connected user outside the channel goes through
        /// the removal and notice steps all the same.
        /// </summary>
        private static async Task DoCmd_channel_admin_member_delete(MyConnectionObject cn, IncomingMsgObject incoming_msg)
        {
            var msg_obj = incoming_msg.msg.Clone();
            if (incoming_msg.msg.data == null)
            {
                var s0 = "data param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }
            if (string.IsNullOrWhiteSpace(ToStr(incoming_msg.msg.data)))
            {
                var s0 = "data param cannot be blank";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            incoming_msg.msg.ValidateChannel();
            var channel_id = incoming_msg.msg.channel[0];
            if (string.IsNullOrWhiteSpace(channel_id))
            {
                var s0 = "channel param is missing";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }
            channel_id = channel_id.Trim();

            var ch0 = JsonConvert.DeserializeObject<ChannelObject>(ToStr(incoming_msg.msg.data));
            if (ch0.uid == null || ch0.uid.Count == 0)
            {
                var s0 = "uid param is missing";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            var ch2 = FindChannel(channel_id, cn.feed_id);
            if (ch2 == null)
            {
                var s0 = "Channel does not exist";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            if (!ch2.IsAdmin(cn.uid))
            {
                var s0 = "This function is for channel admin only";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            incoming_msg.ResetForCmdProcess();
            if (OnProcessCmd != null)
            {
                OnProcessCmd(incoming_msg);
            }

            msg_obj = incoming_msg.msg.Clone();
            await cn.ReplyToCaller(incoming_msg, msg_obj);
            if (!incoming_msg.should_continue) return;

            List<string> uid_not_found = new List<string>();
            foreach (var uid in ch0.uid)
            {
                var cn2 = FindConnectionByUID(uid, cn.feed_id);
                if (cn2 != null)
                {
                    ch2.RemoveMember(cn2);
                    cn2.LeaveChannel(ch2);

                    incoming_msg.Reset();
                    incoming_msg.msg = new MsgObject();
                    incoming_msg.msg.channel = new string[] { ch2.id };
                    incoming_msg.msg.request_id = msg_obj.request_id;
                    incoming_msg.SetOutgoingMsg(cn2.uid + " has been removed from the channel");
                    // The removed user is already out of conn_list, so only remaining members
                    // other than the caller receive this notice.
                    await Broadcast(incoming_msg.msg.Clone(), cn);
                }
                else
                {
                    uid_not_found.Add(uid);
                }
            }
            if (uid_not_found.Count == 0)
            {
                await cn.SendOK(msg_obj);
            }
            else
            {
                var s0 = string.Empty;
                foreach (var u in uid_not_found)
                {
                    if (s0.Length > 0) s0 += ", ";
                    s0 += u;
                }
                incoming_msg.SetOutgoingMsg("The member does not exists in the channel: " + s0, MSG_FAILED);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
            }
        }

        /// <summary>
        /// Lists the uid of every connection in the channel named by the request's channel field;
        /// no admin check is made. Connections that never sent helo contribute a null uid.
        /// </summary>
        private static async Task DoCmd_channel_admin_member_list(MyConnectionObject cn, IncomingMsgObject incoming_msg)
        {
            incoming_msg.msg.ValidateChannel();
            var msg_obj = incoming_msg.msg.Clone();
            var channel_id = incoming_msg.msg.channel[0];
            if (string.IsNullOrWhiteSpace(channel_id))
            {
                var s0 = "channel param is missing";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }
            channel_id = channel_id.Trim();

            var ch2 = FindChannel(channel_id, cn.feed_id);
            if (ch2 == null)
            {
                var s0 = "Channel does not exist";
                incoming_msg.SetOutgoingMsg(s0);
                s0 = ToJSON(incoming_msg.msg.outgoing_data);
                await cn.SendMsg(msg_obj, s0);
                return;
            }

            var x0 = ch2.conn_list.Select(n => n.uid).ToArray();
            incoming_msg.SetOutgoingRawData(x0);
            incoming_msg.ResetForCmdProcess();
            if (OnProcessCmd != null)
            {
                OnProcessCmd(incoming_msg);
            }

            msg_obj = incoming_msg.msg.Clone();
            await cn.ReplyToCaller(incoming_msg, msg_obj);
            if (!incoming_msg.should_continue) return;

            var s = ToJSON(incoming_msg.msg.outgoing_data);
            await cn.SendMsg(msg_obj, s);
        }
    }
}
