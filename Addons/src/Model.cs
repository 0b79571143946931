/*
 * Keeps per-add-on settings in Addons\status.xml under the base directory. Each add-on is a child
 * element of the Addons root, named after the add-on and carrying enable, UseInAdminMode and
 * InQuickStartBar attributes. LoadStatusList must run first, because it loads or creates the file
 * and sets Status_list, which NoRep and the list overload of SaveStatusList rely on. The same
 * class writes, checks and deletes per-add-on marker files holding an MD5 hash, and carries a
 * standalone Shell sort.
 */
using Addons.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Addons
{
    public class Model
    {
        /// <summary>
        /// Static and optional; when it is null, errors here and in Zip.CopyDir go unlogged.
        /// </summary>
        public static log4net.ILog loger { get; set; }

        private XmlDocument addon_list = new XmlDocument();

        public XmlNode Status_list;

        public void LoadStatusList()
        {
            // When no file exists, a new one is created with an empty Addons root. Save does not
            // create folders, so the Addons folder must already exist.
            if(File.Exists(AppDomain.CurrentDomain.BaseDirectory + @"Addons\status.xml"))
                addon_list.Load(AppDomain.CurrentDomain.BaseDirectory + @"Addons\status.xml");
            else
            {
                var rooot = addon_list.CreateElement("Addons");
                addon_list.AppendChild(rooot);
                addon_list.Save(AppDomain.CurrentDomain.BaseDirectory + @"Addons\status.xml");
            }

            // A live node of the loaded document, so changes made through it are written out by
            // SaveStatusList.
            Status_list = addon_list.SelectSingleNode("/Addons");
        }

        public void NoRep(List<addonitem> list)
        {
            try
            {
                XmlNodeList xnl = Status_list.ChildNodes;
                // Walks backwards because ChildNodes is live. Removing a node shifts the later
                // ones down, so a forward loop would skip the node after each removal.
                for (int i = xnl.Count - 1; i >= 0; i--)
                {
                    XmlNode xn = xnl.Item(i);

                    // Matches the element name against item.name exactly, which is case-sensitive.
                    int index = list.FindIndex(s => s.name.Equals(xn.Name));
                    if (index == -1 || index > list.Count)
                    {
                        Status_list.RemoveChild(xn);
                    }
                }
            }
            catch (Exception err)
            {
                // Any failure is shown in a message box rather than thrown, including a null
                // Status_list when LoadStatusList was not called.
                System.Windows.Forms.MessageBox.Show("错误：" + err.ToString() + "\n请截图发给开发者，群号：12345678");
            }
        }

        public void SaveStatusList(List<addonitem> list)
        {
            foreach (addonitem item in list)
            {
                // Each add-on name becomes both an XPath step and an element name, so it must be a
                // valid XML name or SelectSingleNode and CreateElement throw.
                XmlNode temp = addon_list.SelectSingleNode(@"/Addons/" + item.name);
                if (temp != null)
                {
                    XmlElement xn = (XmlElement)temp;

                    // The flags are stored as "1" or "0", while InQuickStartBar takes quickstart's
                    // own string form.
                    xn.SetAttribute("enable", item.enable ? "1" : "0");
                    xn.SetAttribute("UseInAdminMode", item.can_admin ? "1" : "0");
                    xn.SetAttribute("InQuickStartBar", item.quickstart.ToString());
                }
                else
                {
                    // New entries get fixed defaults (enabled, not admin, not in the quick-start
                    // bar) instead of the item's values. The item's own values are written only on
                    // a later save, once the element exists.
                    XmlElement xns = addon_list.CreateElement(item.name);
                    xns.SetAttribute("enable", "1");
                    xns.SetAttribute("UseInAdminMode", "0");
                    xns.SetAttribute("InQuickStartBar", "0");
                    Status_list.AppendChild(xns);
                }
            }

            // The file is written once, after all items are processed.
            SaveStatusList();
        }

        public void SaveStatusList()
        {
            try
            {
                addon_list.Save(AppDomain.CurrentDomain.BaseDirectory + @"Addons\status.xml");
            }
            catch (Exception e)
            {
                if (loger != null)
                    loger.Error("保存插件状态错误", e);
            }
        }

        /// <summary>
        /// Sorts the array in place in ascending order and returns the same array, since _lst is
        /// just another reference to _list. The loop indexes i and j are 1-based, and the element
        /// they refer to sits at i - 1.
        /// </summary>
        public int[] ShellSort(int[] _list)
        {
            int temp, gap, len;
            int[] _lst = _list;
            len = _lst.Length;
            // Grows gap through 1, 4, 13, 40 and so on. For len = 100 it stops once gap exceeds
            // 100 / 9 = 11, so the passes use gaps 13, 4 and 1. Passes with gap above 1 visit only
            // positions that are multiples of gap, and the final gap-1 pass is a full insertion
            // sort, which guarantees the order.
            for (gap = 1; gap <= (len / 9); gap = (3 * gap) + 1) ; //O(N^(3/2))
            for (; gap > 0; gap /= 3) //插入排序
            {
                for (int i = gap + 1; i <= len; i += gap)
                {
                    temp = _lst[i - 1];
                    int j = i;
                    while (j > gap && (_lst[j - gap - 1] > temp))
                    {
                        _lst[j - 1] = _lst[j - gap - 1];
                        j -= gap;
                    }
                    _lst[j - 1] = temp;
                }
            }
            return _lst;
        }

        public bool AuthAAddon(string Name, string Author)
        {
            // The hash covers Name, a fixed string and Author, with the text encoded using the
            // system's default code page.
            var text = System.Text.Encoding.Default.GetBytes(Name + "AUTH_SALT_PLACEHOLDER" + Author);
            System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] dataMd5 = md5.ComputeHash(text);

            FileStream MyFileStream;
            // File.Create overwrites any existing marker. Errors such as a missing Addons folder
            // propagate; otherwise the method always returns true.
            MyFileStream = File.Create(AppDomain.CurrentDomain.BaseDirectory + @"Addons\" + Name + "_" + Author + ".nact");
            MyFileStream.Write(dataMd5, 0, dataMd5.Length);
            MyFileStream.Flush();
            MyFileStream.Close();

            return true;
        }

        public bool CheckAuth(string Name, string Author)
        {
            var text = System.Text.Encoding.Default.GetBytes(Name + "AUTH_SALT_PLACEHOLDER" + Author);
            System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] dataMd5 = md5.ComputeHash(text);
            var path = AppDomain.CurrentDomain.BaseDirectory + @"Addons\" + Name + "_" + Author + ".nact";
            // The expected hash and the file's bytes are both decoded with the default code page
            // and compared as strings. A missing file or any difference returns false.
            var _true = System.Text.Encoding.Default.GetString(dataMd5);
            if (File.Exists(path))
            {
                var _real = System.Text.Encoding.Default.GetString(File.ReadAllBytes(path));
                if (_real.Equals(_true))
                {
                    return true;
                }
                else return false;
            }
            else return false;
        }

        public void DeleAuth(string Name, string Author)
        {
            var path = AppDomain.CurrentDomain.BaseDirectory + @"Addons\" + Name + "_" + Author + ".nact";
            // Deleting does nothing when no marker file exists.
            if (File.Exists(path))
                File.Delete(path);
        }
    }
}
