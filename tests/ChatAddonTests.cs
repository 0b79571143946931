/*
 * Drive the chat add-on end to end through Controller as the Host does. Each test writes the
 * add-on's ini, starts the add-ons, feeds them room lines, then polls the add-on's log or the
 * lines the signed-in account sent into the room. Install copies the built add-on into the test
 * host's Addons folder once, in its static constructor. Joined connects the room's incoming lines
 * to SendDMLog, and Done disconnects them before stopping the controller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Addons;
using SelneDex;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The program's folder as the code sees it (BaseDirectory and Application.StartupPath, here the
    /// test host's), with the add-on as the build ships it in Addons/.
    /// </summary>
    public static class Install
    {
        public static readonly string Addons = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Addons");
        public static readonly string IniFile = Path.Combine(Addons, "智能聊天.ini");

        static Install()
        {
            Directory.CreateDirectory(Addons);
            // Copied with overwrite, so a file changed or deleted by an earlier test is put back
            // before any test loads the add-on.
            string built = Path.Combine(Path.GetDirectoryName(typeof(Install).Assembly.Location), "Addons");
            foreach (string file in Directory.GetFiles(built))
                File.Copy(file, Path.Combine(Addons, Path.GetFileName(file)), true);
        }

        /// <summary>Writes the add-on's ini (null: none), then loads and starts the add-ons as the Host does.</summary>
        public static Controller Start(string ini, List<string> log)
        {
            // With no ini the add-on falls back to its built-in values, which the first test
            // reads: DMZS 20, GInterval 5000, TLKeyWords "点歌|切歌".
            if (ini == null) File.Delete(IniFile);
            else File.WriteAllText(IniFile, ini);
            var controller = new Controller();
            // Messages can arrive on threads other than the test's, so every handler locks the
            // list that Log() copies under the same lock.
            controller.AddAddonLOG += (msg, title) => { lock (log) log.Add(msg); };
            controller.AddAddonAction += (msg, name) => { lock (log) log.Add("action " + name + ":" + msg); };
            controller.AddAddonError += msg => { lock (log) log.Add("error:" + msg); };
            controller.InitDll();
            controller.Start();
            return controller;
        }

        public static DanmuInfo Line(string type, string text, string uid = "5") =>
            new DanmuInfo { type = type, logtext = text, bilibiliuid = uid, nickname = "viewer", roomid = "1001234", datetime = DateTime.Now.ToString() };

        /// <summary>
        /// The account most tests sign in with; the sign-in test swaps Pwd for a wrong one to get
        /// the failure message.
        /// </summary>
        public const string Account = "[Base]\nUser=tester\nPwd=pass123\n";
    }

    public class ChatAddonTests
    {
        private readonly List<string> log = new List<string>();

        private string[] Log()
        {
            lock (log) return log.ToArray();
        }

        /// <summary>Lines the signed-in account sent into the room's feed.</summary>
        private static string[] Sent()
        {
            // Only lines under the nickname 测试主播 are counted, so viewer lines pushed into the same
            // room never count as sent.
            lock (Room.Lines) return Room.Lines.Where(l => l.nickname == "测试主播").Select(l => l.logtext).ToArray();
        }

        /// <summary>Joins the room with the add-on started on the given ini, and hands the room's lines to it.</summary>
        private Controller Joined(string ini)
        {
            Room.Join();
            var controller = Install.Start(ini, log);
            // Cleared after Start, so only lines sent from here on are counted; Forward is set
            // last, once the controller is running.
            lock (Room.Lines) Room.Lines.Clear();
            Room.Forward = controller.SendDMLog;
            return controller;
        }

        private static void Done(Controller controller)
        {
            Room.Forward = null;
            controller.Stop();
        }

        [Fact]
        public void StartReadsDefaultsWithoutIniAndStartsTheInnerRobot()
        {
            var controller = Install.Start(null, log);
            var addon = controller.addonsn.Single();
            Assert.Equal("智能聊天", addon.name);
            Assert.True(addon.enable);
            Assert.Contains("智能聊天插件:内置机器人已启动", Log());
            dynamic option = addon._type.GetField("option").GetValue(null);
            Assert.Equal(20, (int)option.DMZS);
            Assert.Equal(5000, (int)option.GInterval);
            Assert.Equal("点歌|切歌", (string)option.TLKeyWords);
            controller.Stop();
        }

        [Fact]
        public void SignIn()
        {
            var controller = Install.Start("[Base]\n", log);
            for (int i = 0; i < 6; i++)
            {
                controller.SendDMLog(Install.Line("danmu", "hi"));
                System.Threading.Thread.Sleep(300);
            }
            // Six lines without an account give the missing-account message four times, not six;
            // the 300 ms pauses space the lines out.
            Assert.Equal(4, Log().Count(l => l == "智能聊天插件:未在插件中填写帐号密码!"));
            controller.Stop();

            controller = Install.Start("[Base]\nUser=tester\nPwd=wrong\n", log);
            controller.SendDMLog(Install.Line("danmu", "hi"));
            Wait.For(() => Log().Contains("智能聊天插件:帐号登录失败：账号或者密码错误"));
            controller.Stop();

            controller = Install.Start(Install.Account, log);
            controller.SendDMLog(Install.Line("danmu", "hi"));
            Wait.For(() => Log().Contains("智能聊天插件:帐号登录成功"));
            var ini = new IniFiles(Install.IniFile);
            // A successful login writes the cookie (DedeUserID=10086 first, then SESSDATA in hex,
            // then bili_jct) and both tokens back into the ini.
            Assert.Matches("^DedeUserID=10086; SESSDATA=[0-9a-f]+; bili_jct=", ini.ReadString("Base", "Cookie", ""));
            Assert.NotEmpty(ini.ReadString("Base", "ACCESS_TOKEN", ""));
            Assert.NotEmpty(ini.ReadString("Base", "REFRESH_TOKEN", ""));
            controller.Stop();

            // The site answers with an error page: the sign-in steps report it instead of throwing.
            Wait.Standin("outage", "seconds=20");
            try
            {
                controller = Install.Start(Install.Account + "ACCESS_TOKEN=stale\n", log);
                controller.SendDMLog(Install.Line("danmu", "hi"));
                // With a token already saved, the expected log shows the cookie check failing, a
                // new login tried, and its GetPublicKey step failing too, all reported without an
                // exception.
                Wait.For(() => Log().Contains("智能聊天插件:GetPublicKey异常"));
                Assert.Contains("智能聊天插件:CheckCookie异常，尝试进行重新登录", Log());
                controller.Stop();
            }
            finally
            {
                Wait.Standin("outage", "seconds=0");
            }
        }

        [Fact]
        public void WelcomeLineReachesTheRoom()
        {
            var controller = Joined(Install.Account + "LY=1\n[LY]\nM=欢迎%name%！\n");
            // The template 欢迎%name%！ with uname B becomes 欢迎B！.
            Wait.Standin("push", "room=1234&kind=welcome&uname=B");
            Wait.For(() => Sent().Contains("欢迎B！"));
            Done(controller);
        }

        [Fact]
        public void GiftsAreThankedOnceAfterTheInterval()
        {
            var controller = Joined(Install.Account + "TKGift=1\n[TKGift]\nDefault=0\nInterval=2\n[GiftList]\nflower=谢谢%name%的%gift%花\n");
            // Signed in, and the first round of thanks (none kept) over, before the gifts come.
            controller.SendDMLog(Install.Line("danmu", "warm up"));
            Wait.For(() => Log().Contains("智能聊天插件:帐号登录成功"));
            // The 2.5 s wait lets the first 2-second thanking round pass before any gift arrives.
            System.Threading.Thread.Sleep(2500);
            Wait.Standin("push", "room=1234&kind=gift&uname=A&gift=flower&num=2");
            Wait.Standin("push", "room=1234&kind=gift&uname=A&gift=flower&num=1");
            Wait.Standin("push", "room=1234&kind=gift&uname=C&gift=辣条&num=1");
            Wait.For(() => Sent().Length >= 2);
            System.Threading.Thread.Sleep(2500);
            // A's two flower gifts (2, then 1) give a single thank-you from the GiftList template.
            // C's 辣条 has no template and gets the built-in wording. Ordinal sorting keeps the
            // check independent of send order. The extra 2.5 s wait shows that no later round
            // thanks the same gifts again.
            Assert.Equal(new[] { "感谢C赠送的辣条，么么哒~", "谢谢A的flower花" }, Sent().OrderBy(s => s, StringComparer.Ordinal));
            Done(controller);
        }

        [Fact]
        public void QuestionGetsItsAnswer()
        {
            var controller = Joined(Install.Account + "QA=1\n[QA]\nLike=0.75\n[QAList]\n几点开播=晚上八点\n");
            // 请问几点播 is not the key 几点开播 and holds only three of its four characters; the answer
            // still comes with Like at 0.75.
            Wait.Standin("push", "room=1234&kind=chat&text=" + Uri.EscapeDataString("请问几点播") + "&uid=5&uname=viewer");
            Wait.For(() => Sent().Contains("晚上八点"));
            Done(controller);
        }

        [Fact]
        public void RobotRepliesSkipsKeywordsAndReportsItsErrors()
        {
            var controller = Joined(Install.Account + "TL=1\n[TL]\nAPIKey=test-tuling-key\nKeyWords=点歌\n");
            // This line starts with the keyword 点歌, so it gets no reply; only 你好 is answered.
            Wait.Standin("push", "room=1234&kind=chat&text=" + Uri.EscapeDataString("点歌 晴天") + "&uid=5&uname=viewer");
            Wait.Standin("push", "room=1234&kind=chat&text=" + Uri.EscapeDataString("你好") + "&uid=5&uname=viewer");
            Wait.For(() => Sent().Contains("你说「你好」，我记住啦"));
            // The second of quiet before Assert.Single shows the keyword line brought no late
            // reply.
            System.Threading.Thread.Sleep(1000);
            Assert.Single(Sent());
            Done(controller);

            controller = Joined(Install.Account + "TL=1\n[TL]\nAPIKey=bad-key\n");
            controller.SendDMLog(Install.Line("danmu", "你好"));
            // The service's refusal of the key is logged with its text, and nothing reaches the
            // room.
            Wait.For(() => Log().Contains("智能聊天插件:图灵出错：apikey不合法"));
            Assert.Empty(Sent());
            Done(controller);
        }

        [Fact]
        public void AutoSendGoesOutInTurnEachInterval()
        {
            var controller = Joined(Install.Account + "AutoFK=1\n[AutoFK]\nInterval=1\n[FKList]\n0=一\n1=二\n");
            controller.SendDMLog(Install.Line("danmu", "hi"));
            Wait.For(() => Sent().Length >= 3);
            // With Interval=1 the list goes out in key order and wraps around: 一, 二, then 一 again.
            Assert.Equal(new[] { "一", "二", "一" }, Sent().Take(3));
            Done(controller);
            // The first 1.5 s lets a send already under way land; no new line in the next 2.5 s
            // shows that Stop ended the sending.
            System.Threading.Thread.Sleep(1500);
            int sent = Sent().Length;
            System.Threading.Thread.Sleep(2500);
            Assert.Equal(sent, Sent().Length);
        }

        [Fact]
        public void AdminOpensTheSettingsScreenAndSavingWritesTheIni()
        {
            var controller = Install.Start("[Base]\nDMZS=15\n", log);
            controller.SendCommand("智能聊天", "admin");
            Form form = Application.OpenForms.Cast<Form>().Single(f => f.Text == "智能聊天设置");
            var grid = form.Controls.OfType<PropertyGrid>().Single();
            // The settings grid shows the ini's DMZS (15), not the default 20.
            Assert.Equal(15, (int)((dynamic)grid.SelectedObject).DMZS);
            ((dynamic)grid.SelectedObject).LYMB = "你好%name%";
            form.Controls.OfType<Button>().Single().PerformClick();
            form.Close();
            // Clicking the form's only button writes LYMB to [LY] M and keeps DMZS at 15.
            Assert.Equal("你好%name%", new IniFiles(Install.IniFile).ReadString("LY", "M", ""));
            Assert.Equal(15, new IniFiles(Install.IniFile).ReadInteger("Base", "DMZS", 0));
            controller.Stop();
        }

        [Fact]
        public void ActionLogAndStopReachTheInnerRobot()
        {
            var controller = Install.Start(null, log);
            controller.SendActionLog(Install.Line("action", "甲 关注了主播"));
            // The action line comes back through AddAddonAction under the add-on's name.
            Assert.Contains("action 智能聊天:甲 关注了主播", Log());
            controller.Stop();
            Assert.Contains("智能聊天插件:内置机器人已停止", Log());
        }
    }
}
