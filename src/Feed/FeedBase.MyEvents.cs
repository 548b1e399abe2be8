/*
 * Runs the receive loop for one accepted WebSocket and turns a client-initiated close into a
 * sign-out broadcast. ProcessWSRequest replaces any earlier connection with the same session and
 * feed and registers a new MyConnectionObject. It reassembles frames into messages within the size
 * limit and passes each to DoProcessIncomingRequest. This goes on until the socket closes, a bye
 * sets kill_connection, or an error occurs. Every exit path calls RemoveConnection.
 */
#define DEBUG
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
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
        private async Task ProcessWSRequest(AspNetWebSocketContext context)
        {
            // Size of one receive; a longer message arrives over several receives.
            var buffer_size = GetIncomingMsgBufferSize();
            var buffer0 = new byte[buffer_size];
            var buffer = new ArraySegment<byte>(buffer0);
            IncomingMsgObject incoming_msg = null;
            ByteArray msg_buffer = null;
            var socket = context.WebSocket;
            var sess_id = ToStr(context.Items["sess_id"]);
            var feed_id = ToStr(context.Items["feed_id"]);
            // Runs after each complete or rejected message: returns the pooled message buffer,
            // clears the per-message state and zeroes the receive buffer.
            Action cleanup = () =>
            {
                ByteArrayPool.ReturnSpace(msg_buffer);
                msg_buffer = null;
                incoming_msg.Reset();
                Array.Clear(buffer0, 0, buffer0.Length);
            };
            // When the same session and feed reconnect, the old connection's pending receive is
            // cancelled, ending its loop with an OperationCanceledException. It is removed before
            // the new connection is added.
            var old_cn = FindConnection(sess_id, feed_id);
            if (old_cn != null)
            {
                try
                {
                    old_cn.cxl_token.Cancel();
                }
                catch { }
                RemoveConnection(old_cn);
            }
            var cn = new MyConnectionObject(socket, sess_id, feed_id);
            AddConnection(cn);
            incoming_msg = new IncomingMsgObject(cn);
            var msg_partial = false;

            try
            {
                while (true)
                {
                    try
                    {
                        msg_partial = false;
                        // Do a receive loop
                        var receive_result = await socket.ReceiveAsync(buffer, cn.cxl_token.Token);
                        if (socket.State == WebSocketState.Open)
                        {
                            if (msg_buffer == null) msg_buffer = ByteArrayPool.GetSpace();
                            // Example with both limits at 4096: a 6000-byte message arrives as
                            // 4096 then 1904 bytes. The second receive gives 1904 + 4096 = 6000 >
                            // 4096, so the message is rejected and its buffered bytes dropped.
                            if (receive_result.Count + msg_buffer.Length > GetIncomingMsgSize())
                            {
                                incoming_msg.SetOutgoingMsg("Exceed maximum message size", MSG_FAILED);
                                await cn.ReplyToCaller(incoming_msg, incoming_msg.msg.Clone());
                                cleanup();
                                continue;
                            }

                            msg_buffer.Append(buffer, receive_result.Count);
                            // A frame without EndOfMessage keeps msg_buffer, because the finally
                            // below skips cleanup while msg_partial is true.
                            msg_partial = !receive_result.EndOfMessage;
                            if (msg_partial) continue;

                            await DoProcessIncomingRequest(cn, incoming_msg, msg_buffer, receive_result);
                            // Set by the bye handler after its broadcast.
                            if (incoming_msg.kill_connection) break;
                        }
                        else if (socket.State == WebSocketState.CloseReceived)
                        {
                            // Client closed an active connection
                            await DoClientClose(cn, incoming_msg);

                            break;
                        }
                        else
                        {
                            // unknown communication error
                            break;
                        }
                    }
                    finally
                    {
                        // the fragments of a message are kept until its last frame
                        if (!msg_partial) cleanup();
                    }
                }
                // Normal exits from the loop reach this point.
                RemoveConnection(cn);
            }
            catch (AbortWSProcessException)
            {
                RemoveConnection(cn);
            }
            catch (Exception ex)
            {
                // Cancellation comes from a newer connection with the same session replacing this
                // one, and it is not logged.
                if (ex is OperationCanceledException)
                {
                }
                else
                {
                    Debug.WriteLine(string.Format("{0}-{1}", DateTime.Now.ToString("d/MMM/yy @ HH:mm:ss.fff"), ex.Message));
                }

                if (cn != null)
                {
                    RemoveConnection(cn);
                }
            }
        }

        /// <summary>
        /// Tells the caller's $default channel peers "&lt;uid&gt; has signed out". cmd is set to
        /// bye, so Broadcast removes the connection afterwards.
        /// </summary>
        private static async Task DoClientClose(MyConnectionObject cn, IncomingMsgObject incoming_msg)
        {
            incoming_msg.Reset();
            incoming_msg.msg = new MsgObject();
            incoming_msg.msg.cmd = CMD_BYE;
            incoming_msg.SetOutgoingMsg(cn.uid + " has signed out");
            incoming_msg.msg.broadcast = true;
            await Broadcast(incoming_msg.msg.Clone(), cn);
        }
    }
}
