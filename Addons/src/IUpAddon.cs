/*
 * Addon contract: start, stop and admin each come bare or with an addon name, and two methods
 * receive DanmuInfo events.
 */
using SelneDex;

namespace Addons
{
    public interface IUpAddon
    {
        void start();
        void start(string addonName);

        void stop();
        void stop(string addonName);

        void admin();
        void admin(string addonName);

        //收到弹幕
        void sendDMLog(DanmuInfo danmu);

        //收到行为-入场/点赞等
        void sendActionLog(DanmuInfo danmu);
    }
}
