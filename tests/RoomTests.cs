/*
 * Integration tests for the shared Room.Client, run against a local server that Wait.Standin
 * controls. Each test first puts the one client into the state it needs (Room.Join or Stop) and
 * clears the shared list it will check. It then has the server push messages or drop the feed, and
 * polls with Wait.For until the expected lines or counts arrive. The tests depend on test
 * parallelization being turned off, because every test touches the same client and lists. The last
 * test checks that the Host's resolver, called through reflection, loads an assembly from the
 * Addons folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using App.Streaming;
using SelneDex;
using SelneDex.BiliBili;
using Xunit;

namespace Tests
{
    /// <summary>The chat library on the site's stand-in, through DanmuClient2 as the Host joins it.</summary>
    public class RoomTests
    {
        [Fact]
        public void JoinByShortIdThenChatGiftAndWelcomeArrive()
        {
            // Room.Join returns early while the client is connected, so stopping first forces a
            // fresh join through short id 1234. The list is cleared under its lock because the
            // client's event handler appends to it from another thread.
            Room.Client.Stop();
            lock (Room.Lines) Room.Lines.Clear();
            Room.Join("1234");

            // RoomID holds the resolved real id (1001234), not the short id given to Join.
            Assert.Equal("1001234", Room.Client.RoomID);
            // The first four lines are the join progress messages, in order: connecting, real id
            // found, server connected, room connected.
            Assert.Equal(new[] { "正在连接到服务器并载入验证房间：1234", "获取到真实房间ID：1001234", "已经连接服务器，正在连接房间...", "连接房间成功..." },
                Room.Texts().Take(4));
            Assert.All(Room.Lines.Take(4), l => Assert.Equal("system", l.type));

            // Each push makes the server send one message of that kind. They can arrive in any
            // order, which is why the check below sorts them.
            Wait.Standin("push", "room=1234&kind=chat&text=hi&uid=5&uname=viewer&isadmin=1");
            Wait.Standin("push", "room=1234&kind=gift&uname=A&gift=flower&num=2");
            Wait.Standin("push", "room=1234&kind=welcome&uname=B");
            // Only non-system lines are counted, because later system lines may still be appended.
            Wait.For(() => Room.Lines.Count(l => l.type != "system") >= 3);
            // An ordinal sort makes the comparison independent of arrival order: "danmu" < "gift"
            // < "wellcom".
            lock (Room.Lines)
                Assert.Equal(new[] { "danmu:hi", "gift:收到 A 赠送了2个flower，谢谢！", "wellcom:欢迎老爷：B进入直播间！" },
                    Room.Lines.Where(l => l.type != "system").Select(l => l.type + ":" + l.logtext).OrderBy(t => t, StringComparer.Ordinal));
            var chat = Room.Lines.Single(l => l.type == "danmu");
            // isadmin=1 appears as a [管] prefix on the nickname, and the uid arrives as a string.
            Assert.Equal("[管]viewer", chat.nickname);
            Assert.Equal("5", chat.bilibiliuid);
        }

        [Fact]
        public void ViewerCountArrivesAndHeartbeatsGoOut()
        {
            // The room may already be joined, with count packets flowing. Clearing Counts
            // afterwards means only counts from this point on are checked.
            Room.Join();
            lock (Room.Counts) Room.Counts.Clear();
            // The stand-in answers each heartbeat with a count packet; the writer carries them.
            PeriodicStreamWriter.GetInstance().StartSending(200);
            // Three counts of 100000 need at least three heartbeat rounds at 200 ms.
            Wait.For(() => Room.Counts.Count(c => c == 100000) >= 3);
            // Puts back a long period so that the shared writer stops heartbeating every 200 ms
            // during later tests.
            PeriodicStreamWriter.GetInstance().StartSending(50000);
        }

        [Fact]
        public void WhenTheFeedDropsThePollerBringsChatOnceAndStandsByAfter()
        {
            Room.Join();
            lock (Room.Lines) Room.Lines.Clear();
            // Cuts the feed for six seconds. The client should report the break and hand chat to
            // its second engine, which carries no gift info.
            Wait.Standin("drop", "room=1234&seconds=6");
            Wait.For(() => Room.Texts().Contains("2号弹幕引擎继续为您接收纯弹幕（不含礼物信息）"));
            Assert.Contains("连线中断...", Room.Texts());

            // While the feed is down, a pushed chat arrives through the second engine with the
            // "弹幕：" prefix.
            Wait.Standin("push", "room=1234&kind=chat&text=polled&uid=6&uname=v2");
            Wait.For(() => Room.Texts().Contains("弹幕：polled"));
            // Waits up to 20 s, allowing for the six-second drop plus the reconnect, until the
            // second engine reports standby.
            Wait.For(() => Room.Texts().Contains("2号引擎置为待命..."), 20);
            // Exactly one such line proves the chat was not delivered a second time once the feed
            // came back.
            Assert.Single(Room.Texts(), "弹幕：polled");
            Assert.True(Room.Client.isConnected);
        }

        [Fact]
        public void ASecondClientJoinsARoomWhosePageNamesNoIdAndLeavesTheFirstAlone()
        {
            // The half-second pause lets the shared client wind down, so the empty-list check at
            // the end shows that nothing reached it while the second client ran.
            Room.Client.Stop();
            Thread.Sleep(500);
            lock (Room.Lines) Room.Lines.Clear();
            var other = new DanmuClient2();
            var lines = new List<DanmuInfo>();
            other.AddDMLOG += d => { lock (lines) lines.Add(d); };
            other.RPCHasChanged += c => { };
            other.Add_Exception_Log += e => { };
            // This room's page names no id, so RoomID stays at the id given to Start.
            other.Start("7777");
            Wait.For(() => other.isConnected && other.RoomPeopleCount == 1);
            Assert.Equal("7777", other.RoomID);
            Wait.Standin("push", "room=7777&kind=chat&text=second&uid=5&uname=viewer");
            Wait.For(() => { lock (lines) return lines.Any(l => l.logtext == "second"); });
            other.Stop();
            Assert.Empty(Room.Lines);
        }

        [Fact]
        public void RoomInfoAndFans()
        {
            Room.Client.Stop();
            // A stopped client reports -1 fans. Once joined, the fan count and the ROOMID in the
            // room info come from the server.
            Assert.Equal(-1, Room.Client.GetRoomFans());
            Room.Join();
            Assert.Equal(321, Room.Client.GetRoomFans());
            Assert.Equal(1001234, (int)Room.Client.GetRoomInfo()["data"]["ROOMID"]);
        }

        [Fact]
        public void StopEndsTheFeedAndThePoller()
        {
            Room.Join();
            Room.Client.Stop();
            Thread.Sleep(500);
            lock (Room.Lines) Room.Lines.Clear();
            Wait.Standin("push", "room=1234&kind=chat&text=after-stop&uid=5&uname=viewer");
            // Gives 2.5 s for a line to leak through. An empty list then shows that neither the
            // feed nor the second engine survived Stop.
            Thread.Sleep(2500);
            Assert.False(Room.Client.isConnected);
            Assert.Empty(Room.Lines);
        }

        [Fact]
        public void AMissingAssemblyInTheAddonsFolderIsResolved()
        {
            // A unique name per run keeps an earlier file or an already-loaded assembly from
            // satisfying the load.
            string name = "ResolverProbe" + Guid.NewGuid().ToString("N");
            // Builds an assembly with one empty public type and saves it to the base directory. It
            // is then moved into Addons, where normal probing would not find it.
            var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name), System.Reflection.Emit.AssemblyBuilderAccess.Save, AppDomain.CurrentDomain.BaseDirectory);
            builder.DefineDynamicModule(name, name + ".dll").DefineType(name + ".Probe", TypeAttributes.Public).CreateType();
            builder.Save(name + ".dll");
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Addons"));
            File.Move(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".dll"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Addons", name + ".dll"));

            // RegisterAssemblyResolver is static and non-public, so it can only be reached by
            // reflection.
            Assembly.Load("Host").GetType("AssemblyResolution.AssemblyResolver")
                .GetMethod("RegisterAssemblyResolver", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            var first = Assembly.Load(name);
            Assert.NotNull(first.GetType(name + ".Probe"));
            // A request that adds a version must return the same Assembly instance as the first
            // load, not a second copy.
            Assert.Same(first, Assembly.Load(name + ", Version=0.0.0.0"));
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Addons", name + ".dll"));
        }
    }
}
