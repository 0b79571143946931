/*
 * Loads plug-in assemblies from the Addons folder under the application base directory, keeps them
 * in addonsn, and drives them by calling their methods by name through reflection. InitDll must
 * run first: it fills addonsn, applies saved status and icons, and only then sets Inited, which
 * the forwarding and command methods check before doing anything. Text raised by a plug-in comes
 * back through getmsg and is routed to the log, action or error events. Danmu and action logs flow
 * the other way, as XML strings to every enabled plug-in and to the shared service client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.IO.Compression;
using System.IO;
using System.Xml;
using Addons.Client;
using Addons.Entities;
using Addons.View;
using log4net;
using SelneDex;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Addons
{
    public class Controller
    {
        /// <summary>
        /// Holds every plug-in that InitDll loaded successfully. Its indexes are the idx arguments
        /// of SetStatus and SetQuickStart, and Uninstall removes entries from it.
        /// </summary>
        public List<addonitem> addonsn = new List<addonitem>();
        public delegate void MyDelegate(string dmmsg, bool delete_title);
        /// <summary>
        /// Backing field for AddAddonLOG. getmsg calls it with the plug-in text and a flag that is
        /// true only when the text carried the title prefix.
        /// </summary>
        private MyDelegate _AddAddonLOG;
        private DoAction _AddAddonAction;
        private DoError _AddAddonError;
        private Model DBcon;
        public string DM_skin_name = "Default";
        public bool Inited = false;
        /// <summary>
        /// Static, so every Controller shares one client, and each new Controller replaces it with
        /// a client built on its own logger.
        /// </summary>
        private static AddonServiceClient serviceClient;

        public Controller(ILog logger = null)
        {
            this.logger = logger;
            DBcon = new Model();
            DM_skin_name = "Default";
            serviceClient = new AddonServiceClient(logger);
        }

        #region ADDONSSDK
        /// <summary>
        /// Adds and removes handlers without a lock. Each pass combines the handler with the last
        /// list it saw, and CompareExchange stores the result only if the field still holds that
        /// list.
        /// </summary>
        public event MyDelegate AddAddonLOG
        {
            add
            {
                MyDelegate _AddAddonLOG_Temp = _AddAddonLOG; //避免产生竞态条件
                MyDelegate _AddAddonLOG_intermediate;
                do
                {
                    _AddAddonLOG_intermediate = _AddAddonLOG_Temp;
                    MyDelegate _AddAddonLOG_value_intermediate = (MyDelegate)Delegate.Combine(_AddAddonLOG_intermediate, value);
                    // CompareExchange returns the value it found. When that differs from the
                    // snapshot, another thread changed the list first, so the loop repeats with
                    // the newer list and no handler is lost.
                    _AddAddonLOG_Temp = System.Threading.Interlocked.CompareExchange<MyDelegate>(ref _AddAddonLOG, _AddAddonLOG_value_intermediate, _AddAddonLOG_intermediate);
                } while (_AddAddonLOG_Temp != _AddAddonLOG_intermediate);
            }
            remove
            {
                MyDelegate _AddAddonLOG_Temp = _AddAddonLOG; //避免产生竞态条件
                MyDelegate _AddAddonLOG_intermediate;
                do
                {
                    _AddAddonLOG_intermediate = _AddAddonLOG_Temp;
                    MyDelegate _AddAddonLOG_value_intermediate = (MyDelegate)Delegate.Remove(_AddAddonLOG_intermediate, value);
                    _AddAddonLOG_Temp = System.Threading.Interlocked.CompareExchange<MyDelegate>(ref _AddAddonLOG, _AddAddonLOG_value_intermediate, _AddAddonLOG_intermediate);
                } while (_AddAddonLOG_Temp != _AddAddonLOG_intermediate);
            }
        }

        public delegate void DoAction(string log, string name);
        /// <summary>
        /// Uses the same compare-and-retry pattern as AddAddonLOG. getmsg raises it for action
        /// text, together with the name of the plug-in that sent it.
        /// </summary>
        public event DoAction AddAddonAction
        {
            add
            {
                DoAction _AddAddonAction_Temp = _AddAddonAction; //避免产生竞态条件
                DoAction _AddAddonAction_intermediate;
                do
                {
                    _AddAddonAction_intermediate = _AddAddonAction_Temp;
                    DoAction _AddAddonAction_value_intermediate = (DoAction)Delegate.Combine(_AddAddonAction_intermediate, value);
                    _AddAddonAction_Temp = System.Threading.Interlocked.CompareExchange<DoAction>(ref _AddAddonAction, _AddAddonAction_value_intermediate, _AddAddonAction_intermediate);
                } while (_AddAddonAction_Temp != _AddAddonAction_intermediate);
            }
            remove
            {
                DoAction _AddAddonAction_Temp = _AddAddonAction; //避免产生竞态条件
                DoAction _AddAddonAction_intermediate;
                do
                {
                    _AddAddonAction_intermediate = _AddAddonAction_Temp;
                    DoAction _AddAddonAction_value_intermediate = (DoAction)Delegate.Remove(_AddAddonAction_intermediate, value);
                    _AddAddonAction_Temp = System.Threading.Interlocked.CompareExchange<DoAction>(ref _AddAddonAction, _AddAddonAction_value_intermediate, _AddAddonAction_intermediate);
                } while (_AddAddonAction_Temp != _AddAddonAction_intermediate);
            }
        }

        public delegate void DoError(string log);
        /// <summary>
        /// Uses the same compare-and-retry pattern. InitDll and Invoke raise it with the text to
        /// show when a plug-in fails to load or a call into it throws.
        /// </summary>
        public event DoError AddAddonError
        {
            add
            {
                DoError _AddAddonError_Temp = _AddAddonError; //避免产生竞态条件
                DoError _AddAddonError_intermediate;
                do
                {
                    _AddAddonError_intermediate = _AddAddonError_Temp;
                    DoError _AddAddonError_value_intermediate = (DoError)Delegate.Combine(_AddAddonError_intermediate, value);
                    _AddAddonError_Temp = System.Threading.Interlocked.CompareExchange<DoError>(ref _AddAddonError, _AddAddonError_value_intermediate, _AddAddonError_intermediate);
                } while (_AddAddonError_Temp != _AddAddonError_intermediate);
            }
            remove
            {
                DoError _AddAddonError_Temp = _AddAddonError; //避免产生竞态条件
                DoError _AddAddonError_intermediate;
                do
                {
                    _AddAddonError_intermediate = _AddAddonError_Temp;
                    DoError _AddAddonError_value_intermediate = (DoError)Delegate.Remove(_AddAddonError_intermediate, value);
                    _AddAddonError_Temp = System.Threading.Interlocked.CompareExchange<DoError>(ref _AddAddonError, _AddAddonError_value_intermediate, _AddAddonError_intermediate);
                } while (_AddAddonError_Temp != _AddAddonError_intermediate);
            }
        }
        #endregion

        public ILog logger { get; set; }


        private Byte[] getDllFile(string file)
        {
            Assembly me = System.Reflection.Assembly.GetEntryAssembly();
            Stream st = null;
            try
            {
                st = me.GetManifestResourceStream(me.GetName().Name + "." + file);
            }
            finally
            {
                // This runs in finally, so it also runs when the resource lookup throws. That
                // exception still propagates unless this block throws its own.
                if (st == null && !File.Exists(file))
                {
                    throw new Exception(" 找不到文件 :" + file);
                }
                else if (st == null && File.Exists(file))
                {
                    st = new FileStream(file, FileMode.Open);
                }
            }
            // The whole stream is read with a single Read call into an array sized to the stream's
            // Length.
            Byte[] bytes = new Byte[st.Length];
            st.Read(bytes, 0, bytes.Length);
            st.Close();
            return bytes;
        }


        /// <summary>
        /// 加载Addons文件夹内的插件DLL并实例化，然后读取插件状态和图标
        /// </summary>
        public void InitDll()
        {
            // Holds the name of the plug-in being loaded, so the catch below can name the failing
            // DLL.
            string bv = "";
            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "Addons\\")) return;
            string[] files = Directory.GetFileSystemEntries(AppDomain.CurrentDomain.BaseDirectory + "Addons\\");
            foreach (string file in files)
            {
                // The extension test is a case-sensitive compare of the text after the last dot.
                // "Foo.dll" passes and "Foo.DLL" does not, and folder entries fail File.Exists.
                string[] ostype = file.Split('.');
                if (File.Exists(file) && ostype[ostype.Length - 1] == "dll")
                {//找到DLL
                    try
                    {
                        addonitem _addon = new addonitem(this);
                        _addon.filename = file;//获取DLL文件名

                        string[] f_tmp = file.Split('\\');
                        // The base file name becomes the namespace, so "Addons\Foo.dll" gives
                        // "Foo".
                        _addon._namespace = Path.GetFileNameWithoutExtension(f_tmp[f_tmp.Length - 1]);//获取命名空间
                        bv = _addon._namespace;
                        // Loading from a byte array rather than from the path means the loaded
                        // assembly does not keep the DLL file open.
                        _addon.addon = Assembly.Load(getDllFile(_addon.filename));//加载程序集

                        //获取程序版本，开发者
                        AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)_addon.addon.GetCustomAttributes(typeof(AssemblyTitleAttribute), false)[0];
                        // Indexing [0] throws when an attribute is absent, and the catch turns
                        // that into the error message. A plug-in therefore needs title, company
                        // and description attributes to load.
                        AssemblyCompanyAttribute companyAttribute = (AssemblyCompanyAttribute)_addon.addon.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false)[0];
                        AssemblyDescriptionAttribute addonDescription = (AssemblyDescriptionAttribute)_addon.addon.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)[0];
                        _addon.author = companyAttribute.Company;
                        _addon.version = _addon.addon.GetName().Version.ToString();
                        _addon.name = titleAttribute.Title;
                        _addon.description = addonDescription.Description;//获取信息完成

                        Type type = _addon.addon.GetType(_addon._namespace + ".plugin");//获取入口类型
                        if (type != null)
                        {
                            _addon._type = type;
                            // The true argument allows a non-public parameterless constructor to
                            // be used.
                            _addon.Instance = Activator.CreateInstance(type, true);//实例化
                        }
                        else
                        {
                            this._AddAddonError("Addons文件夹内插件有，请联系插件开发者或者删除插件!\n出错插件：" + bv + ".dll");
                            continue;
                        }

                        // A plug-in may expose an event named SMSG. When it does, the item's
                        // getmsg is attached as the handler on the created instance; plug-ins
                        // without the event load without it.
                        _addon.MessageReceived = _addon._type.GetEvent("SMSG");
                        if (_addon.MessageReceived != null)
                        {
                            _addon.MessageReceived.AddEventHandler(_addon.Instance, new EventHandler(_addon.getmsg));
                        }
                        // Only items that get past every step above are added. Any failure skips
                        // the file and does not stop the loop.
                        addonsn.Add(_addon);

                    }
                    catch (Exception)
                    {
                        this._AddAddonError("Addons文件夹内插件有异常，请联系插件开发者或者删除插件!\n出错插件：" + bv + ".dll");
                        continue;
                    }
                }
            }//找到dll并实例化
            //更新插件状态和icon
            LoadAddonStatus();
            LoadAddonIcons();
            Inited = true;//加载状态下UP主助手不会发送通知,直到加载完成才发送
        }

        /// <summary>
        /// Calls a public method of the plug-in's entry type by name on its instance and returns
        /// that method's result. A boxed 0 is returned when the method or instance is missing or
        /// the call throws. GetMethod by name alone also throws when the type has overloads of that
        /// name, and that exception reaches the catch too.
        /// </summary>
        public object Invoke(addonitem _addon, string lpProcName, Object[] ObjArray_Parameter)
        {
            try
            {
                MethodInfo methodInfo = _addon._type.GetMethod(lpProcName);
                if(methodInfo != null && _addon.Instance != null)
                    return methodInfo.Invoke(_addon.Instance, ObjArray_Parameter);
            }
            catch (Exception error)
            {
                this._AddAddonError(error.StackTrace);
            }
            return 0;
        }

        /// <summary>
        /// Starts only enabled plug-ins, then starts the service client.
        /// </summary>
        public void Start()
        {
            foreach (addonitem _addon in this.addonsn)
            {
                if (_addon.enable)
                    Invoke(_addon, "start", null);
            }
            serviceClient.StartService();
        }

        /// <summary>
        /// Sends stop to every plug-in, enabled or not, then stops the service. It then passes the
        /// whole list to the Model's save, so enable and quick-start changes made since loading are
        /// stored here.
        /// </summary>
        public void Stop()
        {
            foreach (addonitem addon in addonsn)
            {
                Invoke(addon, "stop", null);
            }
            serviceClient.StopService();
            DBcon.SaveStatusList(addonsn);
        }

        public void Shutdown()
        {
            serviceClient.Shutdown();
        }

        /// <summary>
        /// Older nine-argument form of dmshow. System messages are filtered by uid here, whereas
        /// SendDMLog filters by type.
        /// </summary>
        [Obsolete]
        public void DMShow(SelneDex.DanmuInfo content)
        {
            if (!Inited) return;
            foreach (addonitem _addon in this.addonsn)
            {
                if (_addon.enable && content.uid != "system")
                {
                    // Packs two extra fields into one "key=value;key=value" string, which is
                    // passed as the ninth argument.
                    string extra_info_str = string.Format("bilibili_uid={0};extra_info={1}",
                            content.bilibiliuid,
                            content.extra_info);
                    Invoke(_addon, "dmshow", new Object[] {
                        content.logtext,
                        content.uid,
                        content.nickname,
                        content.datetime,
                        content.admin.ToString(),
                        content.member.ToString(),
                        content.vip.ToString(),
                        content.roomid,
                        extra_info_str
                    });
                }
            }
        }

        /// <summary>
        /// Serializes the message to XML once and passes that single string to each enabled
        /// plug-in's dmshow. The service client receives the message even for system types, because
        /// that call sits outside the filter.
        /// </summary>
        public void SendDMLog(SelneDex.DanmuInfo content)
        {
            if (!Inited) return;
            string dmmsg = SerializeDanmu(content);

            foreach (addonitem _addon in this.addonsn)
            {
                if (_addon.enable && content.type != "system")
                {
                    Invoke(_addon, "dmshow", new Object[] { dmmsg });
                }
            }
            serviceClient.SendDanmuLog(content);//发送Log给别的程序
        }

        /// <summary>
        /// XmlSerializer writes through a StringWriter straight into the builder. Because a
        /// StringWriter reports UTF-16, the XML declaration in the result names utf-16.
        /// </summary>
        private string SerializeDanmu(DanmuInfo e)
        {
            StringBuilder stringBuilder = new StringBuilder();
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(DanmuInfo));
            using (TextWriter textWriter = new StringWriter(stringBuilder))
            {
                xmlSerializer.Serialize(textWriter, e);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Older form that passes the raw log text instead of XML.
        /// </summary>
        [Obsolete]
        public void SendActionLog(string log)
        {
            if (!Inited) return;
            foreach (addonitem addon in addonsn)
            {
                if (addon.enable)
                    Invoke(addon, "ActionLog", new Object[] { log });
            }
        }

        /// <summary>
        /// Works like SendDMLog but calls ActionLog and has no system filter. Every enabled plug-in
        /// and the service client get the same XML string.
        /// </summary>
        public void SendActionLog(SelneDex.DanmuInfo log)
        {
            if (!Inited) return;
            string dmmsg = SerializeDanmu(log);

            foreach (addonitem addon in addonsn)
            {
                if (addon.enable)
                    Invoke(addon, "ActionLog", new Object[] { dmmsg });
            }
            serviceClient.SendActionLog(log);
        }

        /// <summary>
        /// Handles only the first plug-in whose name matches. A disabled plug-in is still called
        /// after a notice, unlike the admin command in SendCommand, which skips disabled ones.
        /// </summary>
        public void Admin(string nsc)
        {
            if (!Inited) return;

            foreach (addonitem addon in addonsn)
            {
                if (addon.name == nsc)
                {
                    if (addon.enable)
                        Invoke(addon, "admin", null);
                    else
                    {
                        MessageBox.Show("亲，你禁用了这个插件哦！");
                        Invoke(addon, "admin", null);
                    }
                    serviceClient.SetAdminModeFor(nsc);
                    return;
                }
            }
        }

        /// <summary>
        /// Only the first name match is handled. Unknown command strings are ignored but still end
        /// the search. start and stop are called whether or not the plug-in is enabled.
        /// </summary>
        public void SendCommand(string nsc, string cmd)
        {
            if (!Inited) return;
            
            foreach (addonitem addon in addonsn)
            {
                if (addon.name == nsc)//被指定目标的插件
                {
                    if (cmd == "start")
                    {
                        Invoke(addon, cmd, null);
                        serviceClient.StartAddon(nsc);
                    }
                    else if (cmd == "stop")
                    {
                        Invoke(addon, cmd, null);
                        serviceClient.StopAddon(nsc);
                    }
                    else if (cmd == "admin")
                    {
                        if (addon.enable)
                        {
                            Invoke(addon, cmd, null);
                            serviceClient.SetAdminModeFor(nsc);
                        }

                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Makes sure the Addons folder exists and recreates the temp folder empty, removing
        /// anything left from an earlier extraction. Errors are logged when the Model's static
        /// logger is set, then rethrown to the caller.
        /// </summary>
        void PrepareInstallFolders(string addonsFolder, string tempFolder)
        {
            try
            {
                if (!Directory.Exists(addonsFolder))
                {
                    Directory.CreateDirectory(addonsFolder);//插件文件夹
                }
                if (System.IO.Directory.Exists(tempFolder))
                {
                    System.IO.Directory.Delete(tempFolder, true);
                }
                System.IO.Directory.CreateDirectory(tempFolder);//临时解压文件夹
            }
            catch (Exception e)
            {
                if (Model.loger != null)
                    Model.loger.Info("检查文件夹错误", e);
                throw;
            }
        }

        /// <summary>
        /// The object parameter fits a ParameterizedThreadStart signature. The value must be a
        /// string path, or the cast throws.
        /// </summary>
        public void InstallZipPack(Object filename)
        {
            string target = AppDomain.CurrentDomain.BaseDirectory + "Addons\\";
            string source = AppDomain.CurrentDomain.BaseDirectory + "atmp\\";
            PrepareInstallFolders(target, source);

            // The archive path, the temp folder and the Addons folder are passed to Zip.UnZip,
            // together with the callback that shows the completion notice.
            Zip.UnZip((string)filename, source, target, () =>
            {
                MessageBox.Show("安装完成，请重启软件并进入插件管理器对着插件右键点击启用使插件生效！");
            }, true);
        }

        /// <summary>
        /// Matches on both name and author. Only a disabled plug-in has its DLL deleted; its
        /// assembly stays loaded in this process, so the change takes effect on restart. When
        /// nothing matches, nothing is shown or removed.
        /// </summary>
        public void Uninstall(string nsc, string developer)
        {
            try
            {
                bool is_success = false;
                addonitem target = addonsn.Find(s => s.name.Equals(nsc) && s.author.Equals(developer));
                if (target != null)
                {
                    if (target.enable)
                    {
                        MessageBox.Show("请停用插件后再卸载！");
                        is_success = false;
                    }
                    else
                    {
                        File.Delete(target.filename);
                        MessageBox.Show("卸载成功，下次启动软件时生效！");
                        is_success = true;
                    }
                }
                if(is_success)
                    addonsn.RemoveAll(s => s.name.Equals(nsc) && s.author.Equals(developer));
            }
            catch (Exception)
            {
                MessageBox.Show("卸载失败,请手动删除软件目录下Addons文件夹中的对应名字的dll文件！");
            }
        }

        /// <summary>
        /// Applies the saved settings for each plug-in. Each child node of the status XML is
        /// matched by element name against a plug-in name. The enable, UseInAdminMode and
        /// InQuickStartBar attributes set the item fields, and admin use is granted only when the
        /// Model's auth check agrees.
        /// </summary>
        private void LoadAddonStatus()
        {
            try
            {
                DBcon.LoadStatusList();
                XmlNodeList xnl = DBcon.Status_list.ChildNodes;

                for (int i = 0; i < xnl.Count; i++)
                {
                    XmlNode _xn = xnl.Item(i);
                    int index = addonsn.FindIndex(s => s.name.Equals(_xn.Name));
                    if (index != -1 && index <= addonsn.Count)
                    {
                        foreach (XmlAttribute xa in _xn.Attributes)
                        {
                            if (xa.Name == "enable")
                            {
                                // Only the exact value "1" enables; any other value disables.
                                addonsn[index].enable = xa.Value == "1" ? true : false;
                            }
                            else if (xa.Name == "UseInAdminMode")
                            {
                                if (xa.Value == "1")
                                {
                                    addonsn[index].can_admin = DBcon.CheckAuth(addonsn[index].name, addonsn[index].author);
                                }
                                else
                                {
                                    addonsn[index].can_admin = false;
                                }
                            }
                            else if (xa.Name == "InQuickStartBar")
                            {
                                int quickstart = 0;
                                // A value that does not parse leaves the item's current
                                // quick-start slot as it is.
                                if (int.TryParse(xa.Value, out quickstart)) addonsn[index].quickstart = quickstart;
                            }
                        }
                        addonsn[index].enable_str = addonsn[index].enable ? "已启用" : "已停用";
                    }
                    else
                    {
                        DBcon.Status_list.RemoveChild(_xn);
                        // Removing a child shifts the later nodes down by one, so i steps back to
                        // visit the node that moved into this slot.
                        i--;
                    }
                }
            }
            catch(Exception e)
            {
                // The error is reported but not rethrown, so InitDll still loads icons and sets
                // Inited afterwards.
                logger.Error("读取配置错误", e);
                MessageBox.Show("读取配置错误，可能你的UP主助手安装在系统盘，执行权限被限制！\n你可以先关闭软件然后对着软件点击右键，选择“以管理员身份打开”，群号：12345678", "错误", MessageBoxButtons.OK);
            }
            
        }

        /// <summary>
        /// Looks for an .ico file beside each DLL with the same base name, so "Addons\Foo.dll" maps
        /// to "Addons\Foo.ico". Without one, the item gets a WPF pack URI to the bundled plug.ico
        /// resource.
        /// </summary>
        private void LoadAddonIcons()
        {
            for (int i = 0; i < addonsn.Count; i++)
            {
                addonitem _tmp = addonsn[i];
                string _tmpICOname = Path.ChangeExtension(_tmp.filename, ".ico");
                if (File.Exists(_tmpICOname))
                {
                    _tmp.have_ico = true;
                    _tmp.icon_filename = _tmpICOname;
                }
                else
                {
                    _tmp.have_ico = false;
                    _tmp.icon_filename = "pack://application:,,,/Resources/plug.ico";
                }
                addonsn[i] = _tmp;
                _tmp = null;
            }
        }

        /// <summary>
        /// Updates the flag and its display text, then starts or stops the plug-in through
        /// SendCommand, which does nothing until Inited is set. The change is stored only when Stop
        /// later saves the list.
        /// </summary>
        public void SetStatus(int idx, bool stu)
        {
            addonitem _temp = addonsn[idx];
            _temp.enable = stu;
            _temp.enable_str = stu ? "已启用" : "已停用";
            SendCommand(_temp.name, stu == true ? "start" : "stop");
            addonsn[idx] = _temp;
        }

        /// <summary>
        /// This name overload only forwards to the service client and leaves the local item
        /// untouched.
        /// </summary>
        public void SetStatus(string addonName, bool stu)
        {
            serviceClient.SetAddonEnabled(addonName, stu);
        }

        /// <summary>
        /// 设置插件快速启动
        /// </summary>
        /// <param name="idx"></param>
        /// <param name="stu"></param>
        public void SetQuickStart(int idx, bool stu)
        {
            // Quick-start slots run from 1 to 5, and 0 means not on the bar. Adding keeps an
            // existing slot, or takes the next one from GetQuickIndex, which can be 0 when the bar
            // is full.
            addonitem _temp = addonsn[idx];
            if (stu)
            {
                if (_temp.quickstart > 0) return;
                //没有相等则全新添加此值到集合
                _temp.quickstart = GetQuickIndex();
            }
            else
            {
                // An add-on that is not on the bar frees no slot.
                if (_temp.quickstart == 0) return;
                // Slots above the freed one move down to close the gap. With items at 1, 2 and 3,
                // removing slot 2 gives backup 3, and the item at 3 becomes 2.
                int backup = _temp.quickstart + 1;
                _temp.quickstart = 0;
                for (int i = backup; i <= 5; i++)
                {
                    int index = addonsn.FindIndex(s => s.quickstart.Equals(i));
                    if (index >= 0)
                    {
                        var v = addonsn[index];
                        v.quickstart = i - 1;
                        addonsn[index] = v;
                    }
                }
            }
            addonsn[idx] = _temp;
        }

        /// <summary>
        /// Shows the authorization dialog modally. Its samsg event reports each change to
        /// OnAuthorizationChanged.
        /// </summary>
        public void Auth_Addon(string name)
        {
            var item = new Addons.View.Authorization(name);
            item.samsg += OnAuthorizationChanged;
            item.ShowDialog();
        }

        /// <summary>
        /// Returns one more than the last value in the array from DBcon.ShellSort. For values 0, 1
        /// and 2 in that order, the last is 2 and the new slot is 3. If the result passes 5, it
        /// becomes 0, meaning no free slot.
        /// </summary>
        private int GetQuickIndex()
        {
            List<int> mdlist = new List<int>();//生成用于计算的模式列表
            addonsn.ForEach(s => mdlist.Add(s.quickstart));//直接把值取过来
            int[] md_arry = DBcon.ShellSort(mdlist.ToArray());//执行计算返回数组
            mdlist = null;
            int NewQuickStart = md_arry[md_arry.Length - 1] + 1;//计算新的值只比原来大只有1
            if (NewQuickStart > 5)//如何超出则返回0
                NewQuickStart = 0;
            return NewQuickStart;
        }

        /// <summary>
        /// Routes a plug-in message by its prefix. Text starting with "{action}" has the prefix
        /// stripped and goes to AddAddonAction with the plug-in name, so "{action}hi" becomes "hi".
        /// Text starting with "{dl_title}" goes to AddAddonLOG with true, and any other text goes
        /// there with false. The text is the first element of sender, which must be an object
        /// array.
        /// </summary>
        public void getmsg(object sender, EventArgs e, string name)
        {
            string msg = ((Object[])sender)[0].ToString();
            Regex r_action = new Regex(@"^\{action\}");
            Regex r_dl_title = new Regex(@"^\{dl_title\}");

            if (r_action.IsMatch(msg))
            {
                msg = r_action.Replace(msg, "");
                this._AddAddonAction(msg, name);
            }
            else if (r_dl_title.IsMatch(msg))
            {
                msg = r_dl_title.Replace(msg, "");
                this._AddAddonLOG(msg, true);
            }
            else
            {
                this._AddAddonLOG(msg, false);
            }
        }

        /// <summary>
        /// When f is true, the Model's authorization result is stored as can_admin. When f is
        /// false, admin use is revoked both locally and in the Model. Unknown names are ignored.
        /// </summary>
        private void OnAuthorizationChanged(string name, bool f)
        {
            int _index = FindAddon(name);
            if(_index >= 0)
            {
                if(f)
                {
                    addonsn[_index].can_admin = DBcon.AuthAAddon(name, addonsn[_index].author);
                }
                else
                {
                    addonsn[_index].can_admin = false;
                    DBcon.DeleAuth(name, addonsn[_index].author);
                }
            }
        }

        /// <summary>
        /// Returns true only when the name matches a loaded plug-in.
        /// </summary>
        public bool FindoutAddon(string name)
        {
            int _index = FindAddon(name);
            if (_index < 0 || _index >= addonsn.Count) return false;
            return true;
        }

        /// <summary>
        /// 查找插件在列表中的索引
        /// </summary>
        /// <param name="name">目录中的“名称”</param>
        /// <returns></returns>
        public int FindAddon(string name)
        {
            int idx = addonsn.FindIndex(s => s.name == name);
            return idx;
        }

        /// <summary>
        /// 判断插件能否在管理模式下使用
        /// </summary>
        /// <param name="name">目录中的“名称”</param>
        /// <returns></returns>
        public bool ThisAddonCanUseInAdminMode(string name)
        {
            int _index = FindAddon(name);
            bool result = (_index < 0 || _index >= addonsn.Count) ? false : true;
            if (result)
                result = addonsn[_index].can_admin;
            return result;
        }

        /// <summary>
        /// Forwards to the service client and returns its list unchanged.
        /// </summary>
        public List<Addon> getJavaUpassistantAddons()
        {
            return serviceClient.GetJavaAssistantAddons();
        }

        /// <summary>
        /// Forwards the uninstall to the service client; the local addonsn list is not touched.
        /// </summary>
        public void uninstallUFCAddon(string addonName)
        {
            serviceClient.UninstallAddon(addonName);
        }
    }
}
