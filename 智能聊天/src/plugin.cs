/*
 * Serves as the entry point the host calls. start loads the shared settings and wires the
 * auto-send timer, dmshow handles each incoming danmaku XML string, and stop detaches. Each
 * message is deserialized by TransToEntity and then processed on a pool task. That task updates
 * the room id, arms the auto-send timer, schedules delayed gift thanks and calls Operate's
 * welcome, QA and Turing handlers according to the option flags, then forwards the entity to
 * 新蒙蔽机器人.plugin. The static option must be created and read by start before dmshow runs, and
 * messages for the host go out through the SMSG event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SelneDex;

namespace 智能聊天
{
    public class plugin
    {
        /// <summary>
        /// Static, so the admin form and every plugin instance share one settings object.
        /// </summary>
        public static Option option;
        public static string iniPath = Application.StartupPath + "\\Addons\\智能聊天.ini";

        /// <summary>
        /// Gate for delayed gift thanks: 0 means no thanks thread is waiting, and 1 means one is.
        /// </summary>
        private int Tking = 0;
        //---------------------------------------------------
        private System.Timers.Timer autoFK = new System.Timers.Timer();
        public plugin()
        {

        }

        public void start()
        {
            BiliBili.pluginInstance = this;
            // Created once with empty lists, because ReadOption clears the lists but never creates
            // them.
            if (option == null)
            {
                option = new Option();
                option.FKList = new List<string>();
                option.GMBList = new List<GiftMB>();
                option.QAList = new List<QA>();
            }
            option.ReadOption();
            // The timer stays off here, and dmshow turns it on with the first message if auto-send
            // is enabled. Timer.Interval must be positive, so an FKInterval of 0 makes this setter
            // throw.
            this.autoFK.Interval = option.FKInterval;
            this.autoFK.Enabled = false;
            this.autoFK.Elapsed += new ElapsedEventHandler(AutoFK_Elapsed);
            // start passes this instance, and later calls use getIns() with no argument.
            新蒙蔽机器人.plugin.getIns(this).start();
        }

        private void AutoFK_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (option.IsAutoFK)
            {
                Operate.FK();
            }
            // Picks up an interval that was changed in option after start.
            if (this.autoFK.Interval != option.FKInterval)
            {
                this.autoFK.Interval = option.FKInterval;
            }
        }

        public void stop()
        {
            // start adds the handler again and dmshow enables the timer again.
            this.autoFK.Enabled = false;
            this.autoFK.Elapsed -= new ElapsedEventHandler(AutoFK_Elapsed);
            新蒙蔽机器人.plugin.getIns().stop();
        }
        public void dmshow(string danmuInfo)
        {
            // Parsing happens on the calling thread, and everything else runs on a pool task.
            var disEntity = TransToEntity(danmuInfo);
            Task.Run(() =>
            {
                if (disEntity.roomid != null)
                {
                    if (Operate.RoomID != disEntity.roomid)
                    {
                        Operate.RoomID = disEntity.roomid;
                    }
                }
                // Rnd is fetched on the first message that finds it empty.
                if (string.IsNullOrEmpty(Operate.Rnd))
                {
                    Operate.GetRnd();
                }
                if (option.IsAutoFK && !autoFK.Enabled)
                {
                    this.autoFK.Enabled = true;
                }

                string text = disEntity.logtext;
                // When no local login is kept, BiliBili.Work is called on every message.
                if (!option.UseCookie)
                {
                    BiliBili.Work();
                }
                if (option.IsTKGift && Operate.allow)
                {
                    // Only the caller that flips Tking from 0 to 1 starts the thread. The thread
                    // sleeps GInterval, calls Operate.TKGift and then reopens the gate, so at most
                    // one delayed TKGift call is pending at a time. This check comes before the
                    // type test, so any message can start it.
                    if (Interlocked.Exchange(ref Tking, 1) == 0)
                    {
                        Thread thd = new Thread(new ThreadStart(() =>
                        {
                            Thread.Sleep(option.GInterval);
                            Operate.TKGift();
                            Tking = 0;
                        }));
                        thd.Start();
                    }

                    if (disEntity.type == "gift")
                    {
                        Operate.ReceiveGift(text);
                    }
                }
                if (option.IsHYLY)
                {
                    if (disEntity.type == "wellcom")
                    {
                        Operate.HYLY(text);
                    }
                }
                if (option.IsQA || option.IsTL)
                {
                    // QA answers come first. Turing is asked only when FindQA finds nothing and
                    // the message is neither a gift nor a welcome.
                    if (option.IsQA)
                    {
                        string msg = Operate.FindQA(text);
                        if (!string.IsNullOrEmpty(msg))
                        {
                            Operate.sendDM(msg);
                        }
                        else
                        {
                            if (option.IsTL && disEntity.type != "gift" && disEntity.type != "wellcom")
                            {
                                string uid = disEntity.bilibiliuid;
                                msg = Operate.sendTL(text,uid);
                                if (!string.IsNullOrEmpty(msg))
                                {
                                    // Replies containing the marker 图灵出错： go to the host through
                                    // SendMSG instead of to Operate.sendDM.
                                    if (msg.Contains("图灵出错："))
                                    {
                                        SendMSG(msg);
                                    }
                                    else
                                    {
                                        Operate.sendDM(msg);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // When only Turing is on, messages whose member field is 1 are skipped as
                        // well.
                        if (disEntity.member != 1 && disEntity.type != "gift" && disEntity.type != "wellcom")
                        {
                            string uid = disEntity.bilibiliuid;
                            var msg = Operate.sendTL(text,uid);
                            if (!string.IsNullOrEmpty(msg))
                            {
                                if (msg.Contains("图灵出错："))
                                {
                                    SendMSG(msg);
                                }
                                else
                                {
                                    Operate.sendDM(msg);
                                }
                            }
                        }
                    }
                }
                // Every message is forwarded, whatever the branches above did.
                新蒙蔽机器人.plugin.getIns().dmshow(disEntity);
            });
        }
        public void ActionLog(string danmuInfo)
        {
            var disEntity = TransToEntity(danmuInfo);
            新蒙蔽机器人.plugin.getIns().ActionLog(disEntity);
        }

        public void admin()
        {
            // Creates option the same lazy way as start, but does not read the file.
            if (option == null)
            {
                option = new Option();
                option.FKList = new List<string>();
                option.GMBList = new List<GiftMB>();
                option.QAList = new List<QA>();
            }
            new Frm_Admin().Show();
        }

        public event EventHandler SMSG;
        public void SendMSG(string text, bool action = false)
        {
            // Normal text gets {dl_title} plus the plugin name, and action text gets {action}
            // alone. For example, SendMSG("x") sends "{dl_title}智能聊天插件:x". Invoke throws if
            // nothing has subscribed to SMSG.
            var dl = "{dl_title}";
            if (!action)
            {
                text = "智能聊天插件:" + text;
            }
            if (action)
            {
                dl = "{action}";
            }
            this.SMSG.Invoke(new object[] { dl + text }, null);
        }

        public DanmuInfo TransToEntity(string danmuInfo)
        {
            try
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(DanmuInfo));
                // DTD content is ignored and no resolver is set, so no external resources are
                // fetched while deserializing.
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                return ((DanmuInfo)xmlSerializer.Deserialize(XmlReader.Create(new StringReader(danmuInfo), settings)));
            }
            catch (Exception)
            {
                // Any parse error yields null instead of an exception.
                return null;
            }
        }
    }
}
