/*
 * Starts a Java host (ufc.jar run by javaw) when the Addons folder holds jars, connects to it with
 * Hprose over local TCP port 6668, and passes add-on commands and danmu logs to its services. The
 * canUse flag gates most calls: it turns false when the launch is skipped, the handshake fails, a
 * heartbeat fails or Start fails, and true again once alive succeeds. A 5-second timer sends
 * alive; a failed heartbeat relaunches the host and repeats the handshake. The client and service
 * proxies are static, so every instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Timers;
using Hprose.Client;
using log4net;

namespace Addons{
    /// <summary>
    /// Remote interface used for the handshake and heartbeat (alive) and by ShutdownUFC (shutdown).
    /// </summary>
    public interface IUfcApp{
        void alive();
        void shutdown();
    }
    class RPCController{
        static HproseClient client;
        static IUpAddon ufc;
        static IManager manager;
        static IUfcApp ufcApp;
        ILog logger;
        System.Timers.Timer timer;
        /// <summary>
        /// Starts true, so calls made before the handshake thread finishes pass the check but reach
        /// null proxies, and the null-conditional calls make them no-ops.
        /// </summary>
        bool canUse=true;

        public RPCController(ILog logger){
            this.logger=logger;
            try {
                RunUFC();
                // The handshake waits one second on its own thread, so the constructor returns
                // before any connection exists.
                var ufcThread=new Thread(()=>{
                    Thread.Sleep(1000);
                    InitUfcApp();
                });
                ufcThread.Start();
            }
            catch (System.Exception e)
            {
                canUse=false;
                if (logger != null)
                {
                    logger.Warn("UFC握手失败", e);
                }
            }
        }

        void InitUfcApp()  {
            try {
                // Creates the client and the three proxies; because the connection is first used
                // by ufcApp.alive, an unreachable host surfaces there.
                client = HproseClient.Create("tcp4://127.0.0.1:6668/");
                client.OnError+=Client_OnError;
                ufc = client.UseService<IUpAddon>();
                manager=client.UseService<IManager>();
                ufcApp=client.UseService<IUfcApp>();
                // Throws when RunUFC skipped the launch and left the timer null; the catch then
                // leaves canUse false.
                timer.Enabled=true;
                ufcApp.alive();
                canUse=true;
            }
            catch (System.Exception e) {
                canUse=false;
                if (logger != null)
                {
                    logger.Warn("UFC握手失败", e);
                }
            }
        }

        void Client_OnError(string name, Exception e)
        {
            if (logger != null)
            {
                logger.Warn("UFC报错", e);
            }
        }

        void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Heartbeats are skipped while canUse is false, so after a failed reconnect the new
            // timer keeps ticking but nothing tries again.
            if(ufcApp!=null && canUse==true)
            {
                try
                {
                    ufcApp.alive();
                }
                catch (Exception)
                {
                    canUse = false;
                    // Relaunches the host and connects again as the constructor does; InitUfcApp
                    // sets canUse back to true once the host answers.
                    RunUFC();
                    Thread.Sleep(1000);
                    InitUfcApp();
                }   
            }
        }

        void RunUFC() {
            try {
                // The host is launched only when ufc.jar is in the base directory and the Addons
                // folder holds at least one .jar; otherwise canUse goes false and no timer is
                // made.
                bool hasUFC=File.Exists(AppDomain.CurrentDomain.BaseDirectory + "ufc.jar");
                bool noJars=CheckNoJars();
                if (hasUFC && !noJars) {
                    // Disposing the old timer first lets a relaunch from Timer_Elapsed replace the
                    // timer that fired; the new timer stays disabled until InitUfcApp enables it.
                    timer?.Dispose();
                    timer=new System.Timers.Timer(5000);
                    timer.Elapsed+=Timer_Elapsed;
                    // Disposing the Process object only releases the local handle; the started
                    // Java process keeps running.
                    using (Process proc = new Process())
                    {
                        proc.StartInfo.FileName = "javaw.exe";
                        proc.StartInfo.Arguments = "-jar ufc.jar";
                        proc.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                        proc.StartInfo.UseShellExecute=false;
                        proc.StartInfo.CreateNoWindow = true;
                        proc.Start(); 
                    }
                }
                else {
                    canUse=false;
                }
            }
            catch (Exception e)
            {
                if (logger != null)
                {
                    logger.Warn("启动UFC错误", e);

                }
                // Any launch error, including a missing Addons folder in CheckNoJars, is logged
                // and rethrown as a generic exception that the constructor catches.
                throw new Exception("Java Edition UFC Boot Error");
            }
        }

        static bool CheckNoJars() {
            bool res=true;
            var files=Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory + "Addons");
            foreach(var file in files) {
                if (file.EndsWith(".jar")) {
                    res=false;
                    break;
                }
            }
            return res;
        }

        /// <summary>
        /// Only this overload catches a remote failure and turns canUse off; the other forwarding
        /// methods let exceptions reach the caller.
        /// </summary>
        public void Start() {
            if (canUse ==true)
            {
                try
                {
                    ufc?.start();
                }
                catch (System.Exception)
                {
                    canUse = false;
                }
            }
        }

        public void Start(string nsc){
            if (canUse == true)
            {
                ufc?.start(nsc);
            }
        }

        public void SendDMLog(SelneDex.DanmuInfo content) {
            if (canUse == true)
            {
                ufc?.sendDMLog(content);
            }
        }

        public void SendActionLog(SelneDex.DanmuInfo log)
        {
            if (canUse == true)
            {
                ufc?.sendActionLog(log);
            }
        }

        public void Stop()
        {
            if (canUse == true)
            {
                ufc?.stop();
            }
        }

        public void Stop(string nsc)
        {
            if (canUse == true)
            {
                ufc?.stop(nsc);
            }
        }

        public void Admin() {
            if (canUse == true)
            {
                ufc?.admin();
            }
        }

        public void Admin(string nsc) {
            if (canUse == true)
            {
                ufc?.admin(nsc);
            }
        }

        public void ShutdownUFC() {
            // Stopping the timer first keeps a heartbeat from relaunching the host after shutdown
            // has been requested.
            timer?.Stop();
            if (ufcApp != null && canUse == true)
            {
                ufcApp.shutdown();
            }
        }

        /// <summary>
        /// Returns null when canUse is false or the manager proxy has not been created yet.
        /// </summary>
        public List<Entities.Addon> GetJavaUpassistantAddons()
        {
            if (canUse == true)
            {
                return manager?.getJavaUpassistantAddon();
            }
            return null;
        }

        /// <summary>
        /// These two calls skip the canUse check and do nothing when manager is null.
        /// </summary>
        public void SetEnable(string addonName,bool isEnable)
        {
            manager?.setEnable(addonName, isEnable);
        }

        public void UninstallUFCAddon(string addonName)
        {
            manager?.uninstallAddon(addonName);
        }
    }
}
