/*
 * Checks a fixed set of add-ons, matched by name, against minimum versions on a background task,
 * raising AddAddonError once for each one that is too old.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Addons
{
    class Boost
    {
        public delegate void DoError(string log);
        public event DoError AddAddonError;

        public Boost()
        {
        }

        public void validateVersion(List<Addonitem> addonsn)
        {
            // The loop runs on a thread-pool task, so this method returns at once and
            // AddAddonError is raised from that task; a handler should be attached before calling.
            Task.Run(() =>
            {
                foreach (Addonitem ai in addonsn)
                {
                    // Names that match no case keep res true and are never reported.
                    bool res = true;
                    switch (ai.name)
                    {
                        case "关注提醒":
                            res = translateVersion(ai.version) >= 1001;
                            break;
                        case "放映厅互联":
                            res = translateVersion(ai.version) >= 1002;
                            break;
                        case "快速切换弹幕模式":
                            res = translateVersion(ai.version) >= 1001;
                            break;
                        case "智能聊天":
                            res = translateVersion(ai.version) >= 1560;
                            break;
                    }
                    if (!res)
                    {
                        AddAddonError("发现过旧插件不适用于此版本！插件名：" + ai.name + " 版本：" + ai.version);
                    }
                }
            });
        }

        private int translateVersion(string version)
        {
            int res = -1;
            int.TryParse(version.Replace(".", ""), out res);
            return res;
        }
    }
}
