using Addons;
using Addons.Entities;
using SelneDex;
using Hprose.Client;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Timers;

namespace Addons.Client
{
    class AddonServiceClient
    {
        /// <summary>
        /// These are static fields, so every instance shares one client and its proxies, and
        /// constructing another instance replaces them for all of them.
        /// </summary>
        private static HproseClient client;
        private static IUpAddon upAddon;
        private static IManager manager;
        private bool connected;
        private ILog logger;
        private Timer aliveTimer;
        public AddonServiceClient(ILog log)
        {
            // Starts true and is cleared only when something in setup throws or when StartService
            // fails.
            connected = true;
            // The interval is 30000 ms. The timer is started only after the client and both
            // proxies have been created.
            this.aliveTimer = new Timer(30000);
            logger = log;

            try
            {
                // Launched first, but the process start is not awaited, so the runtime may still
                // be starting when the client is created.
                try_connect_to_UFC();
                client = HproseClient.Create("tcp4://127.0.0.1:6668/");

                upAddon = client.UseService<IUpAddon>();
                manager = client.UseService<IManager>();

                aliveTimer.Elapsed += new ElapsedEventHandler(OnAliveTimer);
                aliveTimer.Start();
            }
            catch (Exception)
            {
                connected = false;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread at each interval and pings only while connected. If the
        /// call throws, the jar is launched again and connected is left as it was, so the next tick
        /// pings once more.
        /// </summary>
        private void OnAliveTimer(object sender, ElapsedEventArgs e)
        {
            if (connected)
                try
                {
                    if (client.Invoke("alive").Equals(true))
                    {
                        connected = true;
                    }
                }
                catch (Exception)
                {
                    try_connect_to_UFC();
                }
        }

        /// <summary>
        /// Starts java.exe -jar ufc.jar in the application base directory with no window. Disposing
        /// the Process object frees only the handle and leaves the child running. Failures such as
        /// java.exe not being found are logged as a warning when a logger is set, then swallowed.
        /// </summary>
        private void try_connect_to_UFC()
        {
            try
            {
                using (Process pro = new Process())
                {
                    pro.StartInfo.FileName = "java.exe";
                    pro.StartInfo.Arguments = "-jar ufc.jar";
                    pro.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    pro.StartInfo.UseShellExecute = false;
                    pro.StartInfo.CreateNoWindow = true;
                    pro.Start();
                }
            }
            catch (Exception err)
            {
                if (logger != null)
                    logger.Warn("启动UFC错误", err);
            }
        }

        /// <summary>
        /// 运行本弹幕姬具有UpAssistant功能的所有插件
        /// </summary>
        public void StartService()
        {
            // This is the only guarded method that catches errors. A failure here clears
            // connected, so later guarded calls do nothing.
            if (connected)
            {
                try
                {
                    upAddon.start();
                }
                catch (Exception)
                {
                    connected = false;
                }
            }
        }

        public void StartAddon(string name)
        {
            // Errors from the remote call propagate to the caller here, as they do in the other
            // single-call methods below.
            if (connected)
                upAddon.start(name);
        }
        /// <summary>
        /// 将弹幕姬的DMLog记录发送给所有插件
        /// </summary>
        /// <param name="item"></param>
        public void SendDanmuLog(DanmuInfo item)
        {
            if (connected)
                upAddon.sendDMLog(item);
        }
        /// <summary>
        /// 将弹幕姬的ActionLog记录发送给所有插件
        /// </summary>
        /// <param name="item"></param>
        public void SendActionLog(DanmuInfo item)
        {
            if (connected)
                upAddon.sendActionLog(item);
        }
        /// <summary>
        /// 停止本弹幕姬具有UpAssistant功能的所有插件
        /// </summary>
        public void StopService()
        {
            if (connected)
                upAddon.stop();
        }
        public void StopAddon(string name)
        {
            if (connected)
                upAddon.stop(name);
        }
        /// <summary>
        /// 运行本弹幕姬具有UpAssistant功能的所有插件的管理员方法
        /// </summary>
        public void SetAdminMode()
        {
            if (connected)
                upAddon.admin();
        }
        /// <summary>
        /// 运行本弹幕姬具有UpAssistant功能的指定插件的管理员方法
        /// </summary>
        /// <param name="name"></param>
        public void SetAdminModeFor(string name)
        {
            if (connected)
                upAddon.admin(name);
        }

        /// <summary>
        /// UpAassistant功能的插件SDK退出客户端
        /// </summary>
        public void Shutdown()
        {
            // The timer is stopped first so that no ping or relaunch fires during or after
            // shutdown.
            aliveTimer.Stop();
            if (connected)
            {
                var ReturnValue = client.Invoke("shutdown");
            }
        }

        public List<Addon> GetJavaAssistantAddons()
        {
            // Returns null rather than an empty list when not connected, so callers must check for
            // null.
            if (connected)
                return manager.getJavaUpassistantAddon();
            else
                return null;
        }
        public void SetAddonEnabled(string item, bool flag)
        {
            // This call and UninstallAddon run without the connected check used elsewhere.
            manager.setEnable(item, flag);
        }
        public void UninstallAddon(string item)
        {
            manager.uninstallAddon(item);
        }
    }
}
