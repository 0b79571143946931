/*
 * Test Controller on the real chat add-on. Covered are loading and status from status.xml, the
 * admin-mode grant kept by Model, quick-start slots, zip install and uninstall, the remote black
 * list and calls passed to an outside Java add-on host. Ui runs a Windows Forms message loop on
 * its own STA thread. Methods that open modal dialogs are started there with Ui.Do, and the test
 * thread then finds and clicks those dialogs. Ufc runs the Python script that takes the Java
 * host's place and collects what it prints. After each test, Dispose recopies the built add-on and
 * revokes its grant, so a deleted dll or a granted add-on does not carry over.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Addons;
using Xunit;

namespace Tests
{
    /// <summary>A thread that runs the Windows Forms message loop, as the Host's main thread does; dialogs answered as a user would.</summary>
    public static class Ui
    {
        /// <summary>
        /// Made on the Ui thread and only ever used through BeginInvoke or Invoke.
        /// </summary>
        private static Control control;

        static Ui()
        {
            // The thread must not touch this class's statics while this constructor waits for it.
            var ready = new ManualResetEvent(false);
            // The new control goes through this local rather than the static. Writing the static
            // from the thread would make it wait for this type's static constructor, which is
            // itself waiting on ready: a deadlock.
            Control made = null;
            var thread = new Thread(() =>
            {
                made = new Control();
                // Reading Handle creates it on this thread, so BeginInvoke on the control posts to
                // this thread's loop.
                IntPtr handle = made.Handle;
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            // Windows Forms expects an STA thread, as the Host's [STAThread] Main has.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            control = made;
        }

        /// <summary>
        /// BeginInvoke returns at once, so a modal dialog the action opens does not block the test,
        /// which then looks for it with Find.
        /// </summary>
        public static void Do(Action action) => control.BeginInvoke(action);

        public static Form Find(Func<Form, bool> match)
        {
            Form form = null;
            // OpenForms is copied with ToArray before filtering because the Ui thread may open or
            // close forms meanwhile. Only visible forms match, so a form still being shown is
            // retried until it appears.
            Wait.For(() => (form = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f.Visible && match(f))) != null);
            return form;
        }

        /// <summary>What the form says: its title, its controls' texts, and (a message box draws its message itself) its own text fields.</summary>
        public static string Text(Form form) =>
            (string)form.Invoke(new Func<string>(() => form.Text + "|" + string.Join("|", All(form).Select(c => c.Text)) + "|" +
                string.Join("|", form.GetType().GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(form)))));

        /// <summary>Clicks the form's button whose text starts with the given one (any button when null).</summary>
        public static void Click(Form form, string button = null) =>
            form.Invoke(new Action(() => All(form).OfType<Button>().First(b => button == null || b.Text.StartsWith(button)).PerformClick()));

        /// <summary>
        /// Depth-first: each control is followed by all of its descendants, so buttons inside
        /// panels are found too.
        /// </summary>
        private static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>Waits for a message box that says the text ("": any), clicks it away, and gives back what it said.</summary>
        public static string Answer(string text)
        {
            // An empty text matches any visible form, since every string contains "".
            Form box = Find(f => Text(f).Contains(text));
            string said = Text(box);
            Click(box);
            // Waiting until the box is closed keeps a later Answer or Find from finding it again.
            Wait.For(() => !Application.OpenForms.Cast<Form>().Contains(box));
            return said;
        }
    }

    /// <summary>The Java add-on host's stand-in (stubs/ufc), started for a test and read line by line.</summary>
    public sealed class Ufc : IDisposable
    {
        private readonly Process process;
        public readonly List<string> Lines = new List<string>();

        public Ufc()
        {
            // Climbs four folders up from the test assembly's folder to reach the script.
            string script = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Ufc).Assembly.Location), "../../../../stubs/ufc/ufc.py"));
            process = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            });
            // Output lines arrive on another thread, so Lines is locked; a null Data marks the end
            // of the output.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Lines) Lines.Add(e.Data); };
            process.BeginOutputReadLine();
            // The constructor returns only after the script prints its ready line, so a controller
            // started right afterwards can reach it.
            Wait.For(() => Has("ufc stand-in ready"));
        }

        public bool Has(string line)
        {
            lock (Lines) return Lines.Contains(line);
        }

        public bool Exited => process.HasExited;

        public void Dispose()
        {
            // Kill runs only on a process still running; WaitForExit also covers one that exited
            // by itself after Shutdown.
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }
    }

    public class ControllerTests : IDisposable
    {
        private readonly List<string> log = new List<string>();
        private static readonly string StatusFile = Path.Combine(Install.Addons, "status.xml");
        private static readonly string Dll = Path.Combine(Install.Addons, "智能聊天.dll");

        private string[] Log()
        {
            lock (log) return log.ToArray();
        }

        /// <summary>
        /// Rewrites status.xml with a single 智能聊天 element carrying the given attributes, for
        /// InitDll to read.
        /// </summary>
        private static void Status(string attributes) =>
            File.WriteAllText(StatusFile, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Addons>\n  <智能聊天 " + attributes + " />\n</Addons>\n");

        /// <summary>Puts the add-on back as the build ships it.</summary>
        public void Dispose()
        {
            string built = Path.Combine(Path.GetDirectoryName(typeof(Install).Assembly.Location), "Addons");
            foreach (string file in Directory.GetFiles(built))
                File.Copy(file, Path.Combine(Install.Addons, Path.GetFileName(file)), true);
            // Tests grant admin mode through Model, and the grant outlives the controller, so it
            // is revoked after every test.
            new Model().DeleAuth("智能聊天", "智能聊天");
        }

        [Fact]
        public void InitDllLoadsAddonsTheirStatusGrantAndIcon()
        {
            // Enabled, usable in admin mode, in quick-start slot 2; with the grant made next,
            // InitDll should report all three.
            Status("enable=\"1\" UseInAdminMode=\"1\" InQuickStartBar=\"2\"");
            new Model().AuthAAddon("智能聊天", "智能聊天");
            string junk = Path.Combine(Install.Addons, "NotAnAddon.dll"), icon = Path.ChangeExtension(Dll, ".ico");
            // Three bytes that are no assembly: InitDll reports the file through AddAddonError and
            // still loads the real add-on, as Single checks.
            File.WriteAllBytes(junk, new byte[] { 1, 2, 3 });
            // An .ico beside the dll with the same name gives have_ico and icon_filename.
            File.WriteAllBytes(icon, new byte[] { 0, 0, 1, 0 });
            try
            {
                var controller = new Controller();
                controller.AddAddonError += msg => log.Add(msg);
                controller.InitDll();

                Assert.Contains(Log(), l => l.EndsWith("出错插件：NotAnAddon.dll"));
                var addon = controller.addonsn.Single();
                Assert.Equal(new[] { "智能聊天", "智能聊天", "1.5.6.0", "已启用" }, new[] { addon.name, addon.author, addon.version, addon.enable_str });
                Assert.NotEmpty(addon.description);
                Assert.Equal(2, addon.quickstart);
                Assert.True(addon.have_ico);
                Assert.EndsWith("智能聊天.ico", addon.icon_filename);
                Assert.True(controller.ThisAddonCanUseInAdminMode("智能聊天"));
            }
            finally
            {
                File.Delete(junk);
                File.Delete(icon);
            }
        }

        [Fact]
        public void StartStartsOnlyEnabledAddonsAndStopSavesTheStatus()
        {
            Status("enable=\"0\" UseInAdminMode=\"0\" InQuickStartBar=\"0\"");
            var controller = Install.Start(null, log);
            Assert.DoesNotContain("智能聊天插件:内置机器人已启动", Log());
            // No other slot is taken, so index 0 gets slot 1; Stop saves it as InQuickStartBar="1"
            // and leaves enable at "0".
            controller.SetQuickStart(0, true);
            controller.Stop();
            var saved = new XmlDocument();
            saved.Load(StatusFile);
            var node = (XmlElement)saved.SelectSingleNode("/Addons/智能聊天");
            Assert.Equal("0", node.GetAttribute("enable"));
            Assert.Equal("1", node.GetAttribute("InQuickStartBar"));
        }

        [Fact]
        public void LinesReachEnabledAddonsAndTheirMessagesComeBackByPrefix()
        {
            var controller = Install.Start(null, log);
            Assert.Contains("智能聊天插件:内置机器人已启动", Log());
            controller.SendDMLog(Install.Line("system", "系统行"));
            controller.SendDMLog(Install.Line("wellcom", "欢迎老爷：B进入直播间！"));
            // A wellcom line comes back as an action; the system line sent before it never shows
            // up in the log (checked after the 500 ms wait below).
            Wait.For(() => Log().Contains("action 智能聊天:欢迎老爷：B进入直播间！"));

            var xml = new StringWriter();
            new System.Xml.Serialization.XmlSerializer(typeof(SelneDex.DanmuInfo)).Serialize(xml, Install.Line("action", "乙 关注了主播"));
            // The XML form of a DanmuInfo reaches the add-on just as the object form does.
            controller.SendActionLog(xml.ToString());
            Assert.Contains("action 智能聊天:乙 关注了主播", Log());

            // The obsolete DMShow calls the old nine-argument dmshow, which this add-on has not: the call fails.
            var system = Install.Line("system", "x");
            system.uid = "system";
            // A line whose uid is system gives no error here, while the danmu line below does.
            controller.DMShow(system);
            Assert.DoesNotContain(Log(), l => l.StartsWith("error:"));
            controller.DMShow(Install.Line("danmu", "x"));
            Assert.Contains(Log(), l => l.StartsWith("error:"));
            Thread.Sleep(500);
            Assert.DoesNotContain(Log(), l => l.Contains("系统行"));
            controller.Stop();
        }

        [Fact]
        public void CommandsAdminOfADisabledAddonAndSetStatus()
        {
            Status("enable=\"0\" UseInAdminMode=\"0\" InQuickStartBar=\"0\"");
            var controller = Install.Start(null, log);

            // Admin runs on the Ui thread. For a disabled add-on it first shows a message box, and
            // once that is answered the settings form still opens.
            Ui.Do(() => controller.Admin("智能聊天"));
            Ui.Answer("亲，你禁用了这个插件哦！");
            Form settings = Ui.Find(f => f.Text == "智能聊天设置");
            settings.Invoke(new Action(settings.Close));

            // Enabling by index starts the add-on at once. A stop command only stops it, so
            // SetStatus(0, false) is still needed before enable_str reads 已停用.
            controller.SetStatus(0, true);
            Assert.True(controller.addonsn[0].enable);
            Assert.Contains("智能聊天插件:内置机器人已启动", Log());
            controller.SendCommand("智能聊天", "stop");
            Assert.Contains("智能聊天插件:内置机器人已停止", Log());
            controller.SetStatus(0, false);
            Assert.Equal("已停用", controller.addonsn[0].enable_str);
            controller.Stop();
        }

        [Fact]
        public void AuthorizationGrantsAndRevokesAdminMode()
        {
            var controller = Install.Start(null, log);
            Ui.Do(() => controller.Auth_Addon("智能聊天"));
            Form dialog = Ui.Find(f => f.Text == "对插件：智能聊天 进行管理员模式授权");
            Assert.Contains("管理员模式", Ui.Text(dialog));
            Ui.Click(dialog, "授权");
            // Granting updates both the controller's view and Model's stored grant.
            Assert.True(controller.ThisAddonCanUseInAdminMode("智能聊天"));
            Assert.True(new Model().CheckAuth("智能聊天", "智能聊天"));
            controller.Stop();

            controller = Install.Start(null, log);
            // A new controller picks the grant up from Model; 不授权 then removes it from both.
            Assert.True(controller.ThisAddonCanUseInAdminMode("智能聊天"));
            Ui.Do(() => controller.Auth_Addon("智能聊天"));
            Ui.Click(Ui.Find(f => f.Text == "对插件：智能聊天 进行管理员模式授权"), "不授权");
            Assert.False(controller.ThisAddonCanUseInAdminMode("智能聊天"));
            Assert.False(new Model().CheckAuth("智能聊天", "智能聊天"));
            controller.Stop();
        }

        [Fact]
        public void QuickStartSlotsRunFromOneToFiveAndCloseUp()
        {
            var controller = new Controller();
            for (int i = 0; i < 6; i++)
                controller.addonsn.Add(new addonitem(controller) { name = "插件" + i });
            for (int i = 0; i < 6; i++)
                controller.SetQuickStart(i, true);
            // Slots 1 to 5 are handed out in order; the sixth item finds none left and keeps 0.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 0 }, controller.addonsn.Select(a => a.quickstart));
            controller.SetQuickStart(1, true);
            // Asking again for an item that already has a slot keeps it (2).
            Assert.Equal(2, controller.addonsn[1].quickstart);
            controller.SetQuickStart(1, false);
            // Clearing slot 2 closes the gap: 3, 4 and 5 become 2, 3 and 4, and the sixth stays 0.
            Assert.Equal(new[] { 1, 0, 2, 3, 4, 0 }, controller.addonsn.Select(a => a.quickstart));
        }

        [Fact]
        public void InstallZipPackPutsTheAddonIntoAddonsThroughATemporaryFolder()
        {
            string zip = Path.Combine(Path.GetTempPath(), "addon-pack.zip");
            File.Delete(zip);
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(archive.CreateEntry("打包插件.dll").Open()))
                    writer.Write("packed");
                using (var writer = new StreamWriter(archive.CreateEntry("说明/readme.txt").Open()))
                    writer.Write("read me");
            }
            // atmp, under the program folder, is where the pack is unpacked before the copy into
            // Addons; the test checks that it is left there.
            string installed = Path.Combine(Install.Addons, "打包插件.dll"), folder = Path.Combine(Install.Addons, "说明"), temp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "atmp");
            try
            {
                new Controller().InstallZipPack(zip);
                Ui.Answer("安装完成");
                Assert.Equal("packed", File.ReadAllText(installed));
                Assert.Equal("read me", File.ReadAllText(Path.Combine(folder, "readme.txt")));
                Assert.True(File.Exists(Path.Combine(temp, "打包插件.dll")));
                // The shipped add-on is untouched by installing another pack.
                Assert.True(File.Exists(Dll));

                // A pack that is no zip, and one whose folder would land on a file: the error is shown, not success.
                File.WriteAllText(zip, "no zip");
                new Controller().InstallZipPack(zip);
                Assert.DoesNotContain("安装完成", Ui.Answer(""));
                File.Delete(zip);
                using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                    archive.CreateEntry("打包插件.dll/readme.txt");
                new Controller().InstallZipPack(zip);
                Assert.DoesNotContain("安装完成", Ui.Answer(""));
            }
            finally
            {
                File.Delete(installed);
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                if (Directory.Exists(temp)) Directory.Delete(temp, true);
            }
        }

        [Fact]
        public void UninstallRefusesAnEnabledAddonAndDeletesADisabledOne()
        {
            var controller = Install.Start(null, log);
            Ui.Do(() => controller.Uninstall("智能聊天", "智能聊天"));
            // An enabled add-on is refused and its dll stays.
            Ui.Answer("请停用插件后再卸载！");
            Assert.True(File.Exists(Dll));

            controller.SetStatus(0, false);
            Ui.Do(() => controller.Uninstall("智能聊天", "智能聊天"));
            Ui.Answer("卸载成功");
            Assert.False(File.Exists(Dll));
            // The list is waited on rather than asserted at once.
            Wait.For(() => controller.addonsn.Count == 0);
        }

        [Fact]
        public void BlackListComesFromTheSite()
        {
            // Two answers in turn: a list with one add-on, then an empty list; the listener thread
            // ends once both are served.
            var answers = new Queue<string>(new[] { "[{\"name\":\"坏插件\",\"version\":\"1.0\",\"author\":\"x\"}]", "[]" });
            var listener = new HttpListener();
            int port = new Random().Next(20000, 30000);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (answers.Count > 0)
                {
                    var context = listener.GetContext();
                    // Only the black-list path takes an answer from the queue; any other path gets
                    // an empty body.
                    byte[] body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/ucenter/softwareapi/addonBlackList.html" ? answers.Dequeue() : "");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();

            var checker = new BlackListChecker();
            Assert.Equal("坏插件", checker.GetBlackAddonsNames("http://127.0.0.1:" + port).Single().name);
            // Each call makes its own request, so the second one sees the empty list.
            Assert.Empty(checker.GetBlackAddonsNames("http://127.0.0.1:" + port));
            listener.Stop();
        }

        [Fact]
        public void JavaAddonHostGetsCallsWhileItRunsAndItsAbsenceIsBorne()
        {
            using (var ufc = new Ufc())
            {
                var controller = Install.Start(null, log);
                // The controller's Start reaches the Java host as "start *", and its Stop below as
                // "stop *".
                Wait.For(() => ufc.Has("start *"));
                controller.SendCommand("智能聊天", "stop");
                controller.SendCommand("智能聊天", "start");
                controller.SendDMLog(Install.Line("danmu", "给Java插件"));
                controller.SendActionLog(Install.Line("action", "关注"));
                controller.Stop();
                // Commands, lines and actions for the add-on are each passed on in order, as "verb
                // argument" lines of the script's output.
                foreach (string line in new[] { "stop 智能聊天", "start 智能聊天", "sendDMLog 给Java插件", "sendActionLog 关注", "stop *" })
                    Wait.For(() => ufc.Has(line));

                // The Java host's own add-ons; enabling and uninstalling by name act on them.
                Assert.Equal(new[] { "关注提醒", "点歌姬" }, controller.getJavaUpassistantAddons().Select(a => a.name));
                controller.SetStatus("点歌姬", true);
                controller.uninstallUFCAddon("关注提醒");
                var left = controller.getJavaUpassistantAddons().Single();
                Assert.Equal("点歌姬", left.name);
                Assert.True(left.enable);
                controller.Shutdown();
                // Shutdown ends the Java host process itself.
                Wait.For(() => ufc.Exited);
            }

            var alone = Install.Start(null, log);
            alone.SendDMLog(Install.Line("danmu", "没有Java宿主"));
            // With no Java host running, lines are still sent without an exception and the host's
            // add-on list is null.
            Assert.Null(alone.getJavaUpassistantAddons());
            alone.Stop();
        }
    }
}
