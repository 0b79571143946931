/*
 * Keeps one bot tied to a 智能聊天.plugin host. getIns(host) replaces the instance whenever a
 * different host is passed, and getIns() returns the last one made, which is null before the first
 * call. start and stop report status through host.SendMSG. ActionLog forwards every line to the
 * host, while dmshow forwards only gift and welcome lines.
 */
using SelneDex;

namespace 新蒙蔽机器人
{
    /// <summary>
    /// 插件内置的机器人：与一个智能聊天.plugin 绑定，把入场和礼物交给宿主的行为列表
    /// </summary>
    public class plugin
    {
        private static plugin instance;
        private readonly 智能聊天.plugin host;

        private plugin(智能聊天.plugin host)
        {
            this.host = host;
        }

        public static plugin getIns(智能聊天.plugin host)
        {
            if (instance == null || instance.host != host)
            {
                instance = new plugin(host);
            }
            return instance;
        }

        public static plugin getIns()
        {
            return instance;
        }

        public void start()
        {
            host.SendMSG("内置机器人已启动");
        }

        public void stop()
        {
            host.SendMSG("内置机器人已停止");
        }

        public void ActionLog(DanmuInfo d)
        {
            host.SendMSG(d.logtext, true);
        }

        public void dmshow(DanmuInfo d)
        {
            if (d.type == "gift" || d.type == "wellcom")
            {
                host.SendMSG(d.logtext, true);
            }
        }
    }
}
