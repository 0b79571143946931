using System.Collections.Generic;

using Addons.Entities;
using SelneDex;

namespace Addons
{
    //插件管理
    public interface IManager
    {
        //获取javaUpAssistant插件列表
        List<Addon> getJavaUpassistantAddon();
        //设置状态
        void setEnable(string addonName, bool isEnable);
        //卸载插件
        void uninstallAddon(string addonName);
    }
}
