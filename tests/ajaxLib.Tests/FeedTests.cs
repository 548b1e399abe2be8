/*
 * Drives FeedBase's private message handling through reflection, with each client an in-memory
 * socket that records every frame sent to it. The static constructor runs the channel set-up once.
 * Each Client then registers its connection with AddConnection, pushes every message through
 * DoProcessIncomingRequest and reads back the JSON frames that reached its socket. Connections and
 * hooks are static, and the channels set up once are seen by every test, so room names and uids
 * are made unique per test and the hooks are reset in a finally block. The tests cover greeting,
 * echo and status, input checks, chat, channel administration, leaving, the sys-admin copy and the
 * hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ajaxLib.Feed;
using Celestial;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ajaxLib.Tests
{
    /// <summary>
    /// FeedBase's message handling, driven as its receive loop (ProcessWSRequest) drives it: Mono's
    /// System.Web cannot accept a WebSocket, so each connection is an in-memory socket that
    /// records what is sent to it.
    /// </summary>
    public class FeedTests
    {
        /// <summary>
        /// An in-memory WebSocket. It always reports Open and closing does nothing. Receiving
        /// throws, because messages are passed straight to the processing method.
        /// </summary>
        private class MemorySocket : WebSocket
        {
            public readonly List<string> sent = new List<string>();
            public override WebSocketCloseStatus? CloseStatus { get { return null; } }
            public override string CloseStatusDescription { get { return null; } }
            public override WebSocketState State { get { return WebSocketState.Open; } }
            public override string SubProtocol { get { return null; } }
            public override void Abort() { }
            public override void Dispose() { }
            public override Task CloseAsync(WebSocketCloseStatus s, string d, CancellationToken t) { return Task.FromResult(0); }
            public override Task CloseOutputAsync(WebSocketCloseStatus s, string d, CancellationToken t) { return Task.FromResult(0); }
            public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> b, CancellationToken t) { throw new NotSupportedException(); }

            public override Task SendAsync(ArraySegment<byte> b, WebSocketMessageType type, bool end, CancellationToken t)
            {
                // Each call is stored as one string, so Read can parse each entry as a whole JSON
                // message. Read takes the same lock, so a send from another thread cannot land in
                // the middle of a read.
                lock (sent) sent.Add(Encoding.UTF8.GetString(b.Array, b.Offset, b.Count));
                return Task.FromResult(0);
            }
        }

        /// <summary>
        /// Covers both static and instance members, because the methods looked up below are of both
        /// kinds.
        /// </summary>
        private static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        /// <summary>
        /// Each method is looked up once by name. If a name were not found, GetMethod would return
        /// null and each Invoke on it would throw.
        /// </summary>
        private static readonly MethodInfo AddConnection = typeof(FeedBase).GetMethod("AddConnection", Private);
        private static readonly MethodInfo Process = typeof(FeedBase).GetMethod("DoProcessIncomingRequest", Private);
        private static readonly MethodInfo Find = typeof(FeedBase).GetMethod("FindConnection", Private);

        /// <summary>
        /// A static constructor runs once, before this class is first used, so the channels exist
        /// for every test here.
        /// </summary>
        static FeedTests()
        {
            // the channel set-up that each request runs first: $default and $sys_adm
            typeof(FeedBase).GetMethod("OnInit_internal", Private).Invoke(new FeedBase(), null);
        }

        private class Client
        {
            public readonly MemorySocket ws = new MemorySocket();
            /// <summary>
            /// Built from the socket, a new GUID as session id and an empty third argument,
            /// matching the empty string later passed to FindConnection.
            /// </summary>
            public readonly FeedBase.MyConnectionObject cn;
            /// <summary>
            /// One message object is reused for every send from this client, which is why Send
            /// resets it first.
            /// </summary>
            public readonly FeedBase.IncomingMsgObject msg;
            private int _read;

            public Client(string uid = null)
            {
                cn = new FeedBase.MyConnectionObject(ws, Guid.NewGuid().ToString(), "");
                // AddConnection is static, so it is invoked with no target.
                AddConnection.Invoke(null, new object[] { cn });
                msg = new FeedBase.IncomingMsgObject(cn);
                // With a uid the client greets at once. The Read that follows drops whatever the
                // greeting produced, so a test's first Read sees only later traffic.
                if (uid != null) Send("{'cmd':'helo','data':'" + uid + "'}");
                Read();
            }

            public void Send(string json, WebSocketMessageType type = WebSocketMessageType.Text)
            {
                msg.Reset();
                byte[] b = Encoding.UTF8.GetBytes(json);
                // The bytes are copied into a pooled buffer and passed with a receive result
                // marking one final frame of the given type. Wait blocks until processing
                // completes, and the buffer then goes back to the pool.
                ByteArray buffer = ByteArrayPool.GetSpace();
                buffer.Append(new ArraySegment<byte>(b), b.Length);
                ((Task)Process.Invoke(null, new object[] { cn, msg, buffer, new WebSocketReceiveResult(b.Length, type, true) })).Wait();
                ByteArrayPool.ReturnSpace(buffer);
            }

            /// <summary>
            /// What was sent to this connection since the last read.
            /// </summary>
            public List<JObject> Read()
            {
                lock (ws.sent)
                {
                    // Skip(_read) returns only what arrived since the last call. For example, with
                    // five entries and _read at 3, two are returned and _read becomes 5.
                    var l = ws.sent.Skip(_read).Select(JObject.Parse).ToList();
                    _read = ws.sent.Count;
                    return l;
                }
            }

            public JObject Ask(string json)
            {
                // Pending frames are dropped first, so Assert.Single fails unless this request
                // sent exactly one frame to the caller.
                Read();
                Send(json);
                return Assert.Single(Read());
            }
        }

        /// <summary>
        /// Replies to the caller and notices to others both carry their text in data.msg.
        /// </summary>
        private static string Msg(JObject o) { return (string)o["data"]["msg"]; }

        [Fact]
        public void HeloEchoStatusAndBlankOrUnknownRequests()
        {
            var bob = new Client("bob");
            // ann connects without a uid and greets afterwards, so the greeting itself can be
            // checked: it sends ann nothing and tells bob she is online.
            var ann = new Client();
            ann.Send("{'cmd':'helo','data':'ann'}");
            Assert.Empty(ann.Read());
            Assert.Contains(bob.Read(), o => Msg(o) == "ann has come online");

            Assert.StartsWith("You sent: hi at ", Msg(ann.Ask("{'cmd':'echo','data':'hi','request_id':'r1'}")));
            var status = ann.Ask("{'cmd':'my-status'}");
            Assert.Equal("ok", (string)status["msg"]);
            // ann's greeting, echo and this status request make three requests on her connection.
            Assert.Equal(3, (int)status["data"]["request_count"]);

            // Each malformed request gets one reply with its own message: a blank body, a missing
            // cmd, missing data, an unknown cmd and an unknown channel axn.
            Assert.Equal("data cannot be blank", Msg(ann.Ask(" ")));
            Assert.Equal("cmd param cannot be blank", Msg(ann.Ask("{'data':'x'}")));
            Assert.Equal("data param cannot be blank", Msg(ann.Ask("{'cmd':'echo'}")));
            Assert.Equal("Sorry. Unknown command.", Msg(ann.Ask("{'cmd':'dance'}")));
            Assert.Equal("Sorry. Unknown action.", Msg(ann.Ask("{'cmd':'channel','axn':'paint'}")));
            // These use fresh, ungreeted clients. A 51-character uid is one over the limit, and a
            // greeting that names a channel that does not exist is refused.
            Assert.Equal("Max length of uid is 50 characters", Msg(new Client().Ask("{'cmd':'helo','data':'" + new string('u', 51) + "'}")));
            Assert.Equal("The channel does not exist", Msg(new Client().Ask("{'cmd':'helo','data':'x','channel':['none']}")));
        }

        [Fact]
        public void ChatReachesTheChannelMembersOnly()
        {
            // A GUID in the room name keeps it unique, because channels outlive each test.
            string room = "room" + Guid.NewGuid().ToString("N");
            var amy = new Client("amy");
            var ben = new Client("ben");
            var cat = new Client("cat");
            // Creating the channel replies with nothing but msg ok.
            Assert.Equal("{\"msg\":\"ok\"}", amy.Ask("{'cmd':'channel','axn':'create','data':{'id':'" + room + "','description':'d'}}").ToString(Newtonsoft.Json.Formatting.None));
            ben.Ask("{'cmd':'channel','axn':'join','data':{'id':'" + room + "'}}");
            // Existing members are told when someone joins.
            Assert.Equal("ben has joined the channel", Msg(amy.Read().Single()));
            // Clears cat's backlog so that the empty check below covers only the chat.
            cat.Read();

            // Send and separate Reads are used instead of Ask, because the chat produces a reply
            // for ben and a message for amy.
            ben.Send("{'cmd':'chat','data':'hello','channel':['" + room + "'],'request_id':'q'}");
            Assert.Equal("ok", (string)ben.Read().Single()["msg"]);
            // amy's copy carries the sender's uid and the request_id ben gave, while ben's only
            // frame is the ok reply.
            var got = amy.Read().Single();
            Assert.Equal("hello", Msg(got));
            Assert.Equal("ben", (string)got["data"]["sender"]);
            Assert.Equal("q", (string)got["request_id"]);
            // cat never joined, so cat receives nothing and cannot post to the room. A channel
            // that does not exist gives a different message.
            Assert.Empty(cat.Read());
            Assert.Equal("You have not joined channel " + room, Msg(cat.Ask("{'cmd':'chat','data':'hi','channel':['" + room + "']}")));
            Assert.Equal("Invalid channel", Msg(cat.Ask("{'cmd':'chat','data':'hi','channel':['nowhere']}")));
        }

        [Fact]
        public void ChannelAdminsManageMembersAndAdmins()
        {
            string room = "room" + Guid.NewGuid().ToString("N");
            // The uids carry the room name so they are also unique across tests.
            var ada = new Client("ada" + room);
            var bo = new Client("bo" + room);
            var cy = new Client("cy" + room);
            string ch = "'channel':['" + room + "']";
            ada.Ask("{'cmd':'channel','axn':'create','data':{'id':'" + room + "'}}");
            Assert.Equal("The channel ID already exist", Msg(bo.Ask("{'cmd':'channel','axn':'create','data':{'id':'" + room + "'}}")));
            Assert.Equal("Max length of channel ID is 50 characters", Msg(bo.Ask("{'cmd':'channel','axn':'create','data':{'id':'" + new string('c', 51) + "'}}")));
            // Right after creation the channel has one member and its creator as admin, and
            // $sys_adm is left out of the list.
            var list = (JArray)bo.Ask("{'cmd':'channel','axn':'list'}")["data"];
            var mine = list.Single(n => (string)n["id"] == room);
            Assert.Equal(1, (int)mine["member_count"]);
            Assert.Equal("ada" + room, (string)mine["admin"][0]);
            Assert.DoesNotContain(list, n => (string)n["id"] == "$sys_adm");

            // Only an admin may add members.
            Assert.Equal("This function is for channel admin only", Msg(bo.Ask("{'cmd':'channel','axn':'member-add'," + ch + ",'data':{'uid':['cy" + room + "']}}")));
            // Adds one known and one unknown uid. ada's last reply names the unknown uid, and bo
            // is told he was added.
            ada.Send("{'cmd':'channel','axn':'member-add'," + ch + ",'data':{'uid':['bo" + room + "','nobody']}}");
            var replies = ada.Read();
            Assert.Equal("The member does not exists: nobody", Msg(replies.Last()));
            Assert.Equal("bo" + room + " has been added to the channel", Msg(bo.Read().Single()));
            // The member list shows ada, then bo.
            Assert.Equal(new[] { "ada" + room, "bo" + room }, ada.Ask("{'cmd':'channel','axn':'member-list'," + ch + "}")["data"].Select(n => (string)n));

            // admin-add and admin-list name the channel in data.id, while the member actions take
            // it in the channel array.
            Assert.Equal("ok", (string)ada.Ask("{'cmd':'channel','axn':'admin-add','data':{'id':'" + room + "','admin':['bo" + room + "']}}")["msg"]);
            Assert.Equal(2, ((JArray)ada.Ask("{'cmd':'channel','axn':'admin-list','data':{'id':'" + room + "'}}")["data"]).Count);
            // bo, now an admin, removes himself as admin, and the list afterwards shows only ada.
            bo.Ask("{'cmd':'channel','axn':'admin-delete','data':{'id':'" + room + "','admin':['bo" + room + "']}}");
            Assert.Equal("ada" + room, (string)ada.Ask("{'cmd':'channel','axn':'admin-list','data':{'id':'" + room + "'}}")["data"].Single());

            // Removing bo answers ada with a single ok, and bo's own leave afterwards gets Already
            // left.
            ada.Send("{'cmd':'channel','axn':'member-delete'," + ch + ",'data':{'uid':['bo" + room + "']}}");
            Assert.Equal("ok", (string)ada.Read().Single()["msg"]);
            Assert.Equal("Already left", Msg(bo.Ask("{'cmd':'channel','axn':'leave','data':{'id':'" + room + "'}}")));
            // Joining twice gets Already joined, and the following leave succeeds.
            cy.Ask("{'cmd':'channel','axn':'join','data':{'id':'" + room + "'}}");
            Assert.Equal("Already joined", Msg(cy.Ask("{'cmd':'channel','axn':'join','data':{'id':'" + room + "'}}")));
            Assert.Equal("ok", (string)cy.Ask("{'cmd':'channel','axn':'leave','data':{'id':'" + room + "'}}")["msg"]);

            // Deleting $default is refused, also when the id has spaces around it.
            Assert.Equal("access_deny", Msg(ada.Ask("{'cmd':'channel','axn':'delete','data':{'id':'$default'}}")));
            Assert.Equal("access_deny", Msg(ada.Ask("{'cmd':'channel','axn':'delete','data':{'id':' $default '}}")));
            // A member who is not an admin cannot delete the channel. Once the admin deletes it,
            // joining reports that it does not exist.
            Assert.Equal("This function is for channel admin only", Msg(cy.Ask("{'cmd':'channel','axn':'delete','data':{'id':'" + room + "'}}")));
            Assert.Equal("ok", (string)ada.Ask("{'cmd':'channel','axn':'delete','data':{'id':'" + room + "'}}")["msg"]);
            Assert.Equal("The channel does not exist", Msg(ada.Ask("{'cmd':'channel','axn':'join','data':{'id':'" + room + "'}}")));
        }

        [Fact]
        public void ByeIsBroadcastAndTheConnectionRemoved()
        {
            var stay = new Client("stay");
            var go = new Client("go");
            // Drops go's online notice so that stay's next frame is the leaving notice.
            stay.Read();
            go.Send("{'cmd':'bye'}");
            // bye marks the message to end the connection, tells the others, removes the
            // connection from the lookup and clears its socket.
            Assert.True(go.msg.kill_connection);
            Assert.StartsWith("go has left at ", Msg(stay.Read().Single()));
            Assert.Null(Find.Invoke(null, new object[] { go.cn.sess_id, "" }));
            Assert.Null(go.cn.socket);
        }

        [Fact]
        public void SysAdminsGetACopyAndTheHooksCanTakeOver()
        {
            // sa greets into $sys_adm and so receives copies of other clients' traffic, shaped
            // differently, with sender.uid and msg_str at the top level.
            var sa = new Client();
            sa.Send("{'cmd':'helo','data':'sa','channel':['$sys_adm']}");
            var x = new Client("x");
            JObject copy = null;
            // The copy arrives asynchronously, so this polls up to 50 times at 50 ms, about 2.5
            // seconds. The ?. operator skips frames that have no sender.
            for (int i = 0; i < 50 && copy == null; i++)
            {
                Thread.Sleep(50);
                copy = sa.Read().FirstOrDefault(o => (string)o["sender"]?["uid"] == "x");
            }
            Assert.NotNull(copy);
            Assert.Equal("x", (string)copy["sender"]["uid"]);
            Assert.Contains("x has come online", (string)copy["msg_str"]);

            // The hooks are static, so finally clears them whatever happens and later tests see
            // the default handling.
            try
            {
                // A command hook that sets should_continue to false stops processing, and the
                // caller gets nothing.
                FeedBase.OnProcessCmd = m => { m.should_continue = false; };
                x.Send("{'cmd':'my-status'}");
                Assert.Empty(x.Read());
                // Also setting reply_to_caller gives the caller a single reply with msg ok.
                FeedBase.OnProcessCmd = m => { m.reply_to_caller = true; m.should_continue = false; };
                Assert.Equal("ok", (string)x.Ask("{'cmd':'channel','axn':'list'}")["msg"]);
                FeedBase.OnProcessCmd = null;
                // The pre-process hook sees the raw bytes, so even the binary, non-JSON abc gets a
                // reply: its length, 3 bytes.
                FeedBase.OnPreProcessIncomingRequest = m =>
                {
                    m.SetOutgoingMsg(m.raw_msg_bin.Length + " bytes");
                    m.reply_to_caller = true;
                };
                x.Send("abc", WebSocketMessageType.Binary);
                Assert.Equal("3 bytes", Msg(x.Read().Single()));
            }
            finally
            {
                FeedBase.OnProcessCmd = null;
                FeedBase.OnPreProcessIncomingRequest = null;
            }
        }
    }
}
