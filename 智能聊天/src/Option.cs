/*
 * Holds the plugin's settings in memory and maps them to sections and keys of an INI file through
 * the ini helper. ReadOption loads every setting, turning stored seconds into milliseconds and
 * rebuilding the gift, auto-send and QA lists from their own sections. WriteOption does the
 * reverse and erases each list section before rewriting it. The three list properties must already
 * hold list objects before ReadOption runs, because it clears them rather than creating them. The
 * Cookie and token properties also write to the file as soon as they are set, so they persist even
 * without a WriteOption call.
 */
using System;
using System.Collections.Generic;

namespace 智能聊天
{
    public class Option
    {
        /// <summary>
        /// 登录名
        /// </summary>
        public string User { get; set; }
        /// <summary>
        /// 登录密码
        /// </summary>
        public string Pwd { get; set; }

        /// <summary>
        /// Backing field that ReadOption fills directly, so loading a value never writes it back to
        /// the file through the setter.
        /// </summary>
        private string _ACCESS_TOKEN = "";
        public string ACCESS_TOKEN
        {
            get
            {
                return _ACCESS_TOKEN;
            }
            set
            {
                _ACCESS_TOKEN = value;
                // Saves at once, so a newly set token survives a restart even if WriteOption is
                // never called.
                ini.WriteString("Base", "ACCESS_TOKEN", _ACCESS_TOKEN);
            }
        }

        private string _REFRESH_TOKEN = "";
        public string REFRESH_TOKEN
        {
            get
            {
                return _REFRESH_TOKEN;
            }
            set
            {
                _REFRESH_TOKEN = value;
                ini.WriteString("Base", "REFRESH_TOKEN", _REFRESH_TOKEN);
            }
        }

        /// <summary>
        /// 是否保持本地登录
        /// </summary>
        public bool UseCookie { get; set; }
        private string _Cookie = "";
        public string Cookie
        {
            get
            {
                return _Cookie;
            }
            set
            {
                _Cookie = value;
                // Like the tokens, a new cookie is written to the file immediately.
                ini.WriteString("Base", "Cookie", _Cookie);
            }
        }

        //---------------------------------------------------
        /// <summary>
        /// 谈谈起始弹幕数
        /// </summary>
        public int DMZS { get; set; }
        /// <summary>
        /// 当前登录用户ID
        /// </summary>
        public string Uid
        {
            get
            {
                try
                {
                    // Takes the digits after DedeUserID= up to the next semicolon. For example, a
                    // cookie containing DedeUserID=12345; yields "12345". With no match the group
                    // value is an empty string, not null.
                    return new System.Text.RegularExpressions.Regex("DedeUserID=(\\d+);").Match(Cookie).Groups[1].Value;
                }
                catch (Exception)
                {
                    // Reached when the match throws, for example when Cookie is null.
                    return null;
                }
            }
        }

        //---------------------------------------------------
        /// <summary>
        /// 是否开启欢迎老爷
        /// </summary>
        public bool IsHYLY { get; set; }
        /// <summary>
        /// 欢迎模板
        /// </summary>
        public string LYMB { get; set; }

        //---------------------------------------------------
        /// <summary>
        /// 是否开启图灵
        /// </summary>
        public bool IsTL { get; set; }
        /// <summary>
        /// 图灵Apikey
        /// </summary>
        public string TLApi { get; set; }
        /// <summary>
        /// 图灵关键字
        /// </summary>
        public string TLKeyWords { get; set; }

        //---------------------------------------------------
        /// <summary>
        /// 是否开启答谢礼物
        /// </summary>
        public bool IsTKGift { get; set; }
        /// <summary>
        /// 是否开启统一感谢
        /// </summary>
        public bool IsGDMB { get; set; }
        /// <summary>
        /// 统一感谢模板，%name%代表用户名，%gift%代表赠送的礼物名
        /// </summary>
        public string GDefaultMB { get; set; }
        /// <summary>
        /// 感谢间隔（毫秒）
        /// </summary>
        public int GInterval { get; set; }
        /// <summary>
        /// 礼物模板集合
        /// </summary>
        public List<GiftMB> GMBList { get; set; }

        //---------------------------------------------------
        /// <summary>
        /// 是否开启自动发送
        /// </summary>
        public bool IsAutoFK { get; set; }
        /// <summary>
        /// 自动发送间隔（毫秒）
        /// </summary>
        public int FKInterval { get; set; }
        /// <summary>
        /// 发送内容集合
        /// </summary>
        public List<string> FKList { get; set; }

        //---------------------------------------------------
        /// <summary>
        /// 是否开启QA
        /// </summary>
        public bool IsQA { get; set; }
        /// <summary>
        /// 自动点赞关键字
        /// </summary>
        public decimal QLike { get; set; }
        public Option()
        {

        }
        /// <summary>
        /// QA条目集合
        /// </summary>
        public List<QA> QAList { get; set; }

        //---------------------------------------------------

        private IniFiles ini = new IniFiles(plugin.iniPath);
        /// <summary>
        /// 读取插件配置
        /// </summary>
        public void ReadOption()
        {
            // Every read goes through ini, which points at plugin.iniPath, and the third argument
            // is the default used when the key is absent.
            User = ini.ReadString("Base", "User", "");
            Pwd = ini.ReadString("Base", "Pwd", "");
            // Cookie and tokens are loaded into their backing fields to bypass the write-through
            // setters.
            _Cookie = ini.ReadString("Base", "Cookie", "");
            _ACCESS_TOKEN = ini.ReadString("Base", "ACCESS_TOKEN", "");
            _REFRESH_TOKEN = ini.ReadString("Base", "REFRESH_TOKEN", "");
            UseCookie = ini.ReadBool("Base", "UseCookie", false);

            // Starting danmaku count defaults to 20 when the key is missing.
            DMZS = ini.ReadInteger("Base", "DMZS", 20);

            IsHYLY = ini.ReadBool("Base", "LY", false);
            LYMB = ini.ReadString("LY", "M", "欢迎老爷：%name%进入直播间！");

            IsTL = ini.ReadBool("Base", "TL", false);
            TLApi = ini.ReadString("TL", "APIKey", "");
            // The file separates keywords with '/', but in memory they are separated by '|'. The
            // default 点歌/切歌 becomes 点歌|切歌, and WriteOption swaps them back.
            TLKeyWords = ini.ReadString("TL", "KeyWords", "点歌/切歌").Replace("/", "|");
        
            IsTKGift = ini.ReadBool("Base", "TKGift", false);
            IsGDMB = ini.ReadBool("TKGift", "Default", true);
            GDefaultMB = ini.ReadString("TKGift", "DMould", "感谢%name%赠送的%gift%，么么哒~");
            // The value is stored in seconds and used in milliseconds, so the default 5 becomes
            // 5000.
            GInterval = ini.ReadInteger("TKGift", "Interval", 5) * 1000;
            // Clear throws if GMBList is null, so the caller must assign the list first, as
            // plugin.start does. The same applies to FKList and QAList below.
            GMBList.Clear();
            System.Collections.Specialized.NameValueCollection keyvalue = new System.Collections.Specialized.NameValueCollection();
            ini.ReadSectionValues("GiftList", keyvalue);
            // Each key in GiftList is a gift name, and its value is the thanks template for that
            // gift.
            foreach (string key in keyvalue)
            {
                GiftMB item = new GiftMB();
                item.Name = key;
                item.MB = keyvalue[key];
                GMBList.Add(item);
            }

            IsAutoFK = ini.ReadBool("Base", "AutoFK", false);
            // Defaults to 300 seconds, held as 300000 ms.
            FKInterval = ini.ReadInteger("AutoFK", "Interval", 300) * 1000;
            FKList.Clear();
            System.Collections.Specialized.NameValueCollection keyvalue2 = new System.Collections.Specialized.NameValueCollection();
            ini.ReadSectionValues("FKList", keyvalue2);
            // Keys are discarded and only the values are kept. WriteOption names the keys 0, 1, 2
            // and so on.
            foreach (string key in keyvalue2)
            {
                FKList.Add(keyvalue2[key]);
            }

            IsQA = ini.ReadBool("Base", "QA", false);
            string qlike = ini.ReadString("QA", "Like", "1");
            // Decimal.Parse throws on text that is not a number, which ends ReadOption before
            // QAList is rebuilt.
            QLike = Decimal.Parse(qlike);
            QAList.Clear();
            System.Collections.Specialized.NameValueCollection keyvalue3 = new System.Collections.Specialized.NameValueCollection();
            ini.ReadSectionValues("QAList", keyvalue3);
            foreach (string key in keyvalue3)
            {
                // The question is the INI key and the answer is its value.
                QA item = new QA();
                item.Q = key;
                item.A = keyvalue3[key];
                QAList.Add(item);
            }
        }
        /// <summary>
        /// 写入插件配置
        /// </summary>
        public void WriteOption()
        {
            // Writes every setting back. The Cookie and token lines repeat what their setters have
            // already saved.
            ini.WriteString("Base", "User", User);
            ini.WriteString("Base", "Pwd", Pwd);
            ini.WriteString("Base", "Cookie", Cookie);
            ini.WriteString("Base", "ACCESS_TOKEN", ACCESS_TOKEN);
            ini.WriteString("Base", "REFRESH_TOKEN", REFRESH_TOKEN);
            ini.WriteBool("Base", "UseCookie", UseCookie);

            ini.WriteInteger("Base", "DMZS", DMZS);

            ini.WriteBool("Base", "LY", IsHYLY);
            ini.WriteString("LY", "M", LYMB);

            ini.WriteBool("Base", "TL", IsTL);
            ini.WriteString("TL", "APIKey", TLApi);
            // Converts '|' back to '/', the form ReadOption expects to find in the file.
            ini.WriteString("TL", "KeyWords", TLKeyWords.Replace("|", "/"));

            ini.WriteBool("Base", "TKGift", IsTKGift);
            ini.WriteBool("TKGift", "Default", IsGDMB);
            ini.WriteString("TKGift", "DMould", GDefaultMB);
            // Integer division turns milliseconds back into seconds, so 5500 ms is stored as 5.
            ini.WriteInteger("TKGift", "Interval", GInterval / 1000);
            // Erasing the section first ensures that entries removed from the list don't remain in
            // the file.
            ini.EraseSection("GiftList");
            foreach (var item in GMBList)
            {
                ini.WriteString("GiftList", item.Name, item.MB);
            }

            ini.WriteBool("Base", "AutoFK", IsAutoFK);
            ini.WriteInteger("AutoFK", "Interval", FKInterval / 1000);
            ini.EraseSection("FKList");
            // Auto-send entries get the keys 0, 1, 2 and so on, because only their values are used
            // when reading.
            int num = 0;
            foreach (var item in FKList)
            {
                ini.WriteString("FKList", num.ToString(), item);
                num++;
            }

            ini.WriteBool("Base", "QA", IsQA);
            ini.WriteString("QA", "Like", QLike.ToString());
            ini.EraseSection("QAList");
            foreach (var item in QAList)
            {
                ini.WriteString("QAList", item.Q, item.A);
            }
        }
    }
}
