/*
 * Loads and starts the add-ons, joins the live room named by the first argument ("1234" when none
 * is given) and hands every line the room receives to the add-ons. It then reads console commands
 * on a background thread. Each typed "command name" line, and the shutdown on quit or end of
 * input, is posted with BeginInvoke to the main thread. So SendCommand and the stop steps always
 * run inside the Application.Run message loop, as the add-ons' dialogs need.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Addons;
using AssemblyResolution;
using log4net;
using log4net.Config;
using SelneDex.BiliBili;

namespace Host
{
    /// <summary>
    /// 启动：加载插件，进入直播间，把弹幕交给插件；控制台命令 start|stop|admin 插件名，quit 退出
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            AssemblyResolver.RegisterAssemblyResolver();
            BasicConfigurator.Configure();
            ILog log = LogManager.GetLogger("Host");

            var controller = new Controller(log);
            Model.loger = log;
            controller.AddAddonLOG += (msg, title) => Console.WriteLine("[插件] " + msg);
            controller.AddAddonAction += (msg, name) => Console.WriteLine("[行为 " + name + "] " + msg);
            controller.AddAddonError += msg => Console.WriteLine("[插件错误] " + msg);
            controller.InitDll();
            controller.Start();

            var room = new DanmuClient2 { logger = log };
            room.AddDMLOG += d =>
            {
                Console.WriteLine("[" + d.type + "] " + d.nickname + ": " + d.logtext);
                controller.SendDMLog(d);
            };
            room.RPCHasChanged += count => Console.WriteLine("[人数] " + count);
            room.Add_Exception_Log += e => Console.WriteLine("[异常] " + e.Message);
            room.Start(args.Length > 0 ? args[0] : "1234");

            // Typed lines are run on this thread, which runs the Windows Forms message loop.
            var ui = new Control();
            // Reading Handle creates the window handle on this thread. Without it, BeginInvoke
            // from the reader thread would throw, because a control without a handle has no thread
            // to post to.
            IntPtr handle = ui.Handle;
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    // The line splits at most once, so "admin 智能聊天" gives command "admin" and
                    // add-on "智能聊天" (passed to SendCommand name first). A line without a space
                    // gives one part and is ignored.
                    string[] parts = line.Trim().Split(new[] { ' ' }, 2);
                    if (parts.Length == 2)
                        ui.BeginInvoke(new Action(() => controller.SendCommand(parts[1], parts[0])));
                }
                // The room is stopped before the add-ons it feeds. A failing Shutdown is only
                // printed, so ExitThread is still reached and the message loop still ends.
                ui.BeginInvoke(new Action(() =>
                {
                    room.Stop();
                    controller.Stop();
                    try
                    {
                        controller.Shutdown();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("[插件服务] " + e.Message);
                    }
                    Application.ExitThread();
                }));
            }) { IsBackground = true }.Start();
            Application.Run();
        }
    }
}
