/*
 * Turns room events into chat replies. Welcome and gift lines are matched by regex, and gifts are
 * queued under a lock until TKGift thanks each distinct giver-and-gift pair once. FindQA and
 * sendTL produce answer text, and FK cycles through a fixed list. Every reply goes out through
 * sendDM, which splits long text, posts each piece with the stored cookie, and sets allow from the
 * site's answer. RoomID must be set before sending, because it appears in both the form and the
 * referer.
 */
namespace 智能聊天
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// The add-on's replies: each goes to the room through the site's send API with the stored cookie.
    /// </summary>
    public static class Operate
    {
        /// <summary>
        /// 当前房间号，每条弹幕都会更新它
        /// </summary>
        public static string RoomID { get; set; }

        /// <summary>
        /// 发送表单里的时间戳
        /// </summary>
        public static string Rnd { get; set; }

        /// <summary>
        /// 网站是否允许此帐号发送：一次发送被拒后为 false，再次发送成功后又为 true
        /// </summary>
        public static bool allow = true;

        private static readonly object giftLock = new object();
        private static readonly List<KeyValuePair<string, string>> gifts = new List<KeyValuePair<string, string>>();
        private static int fkIndex;

        public static string GetRnd()
        {
            // Whole seconds since the Unix epoch, taken from UTC. The value is also kept in Rnd.
            Rnd = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
            return Rnd;
        }

        /// <summary>
        /// 发送弹幕，超过弹幕字数的内容分几条发出
        /// </summary>
        public static void sendDM(string msg)
        {
            // A DMZS of zero or less disables splitting. With DMZS 20, a 45-character message goes
            // out as pieces of 20, 20 and 5 characters; an empty message sends nothing.
            int size = plugin.option.DMZS > 0 ? plugin.option.DMZS : msg.Length;
            for (int i = 0; i < msg.Length; i += size)
            {
                var http = new HttpItem
                {
                    Method = "POST",
                    URL = "https://api.live.bilibili.com/msg/send",
                    Accept = "*/*",
                    ContentType = "application/x-www-form-urlencoded",
                    Referer = $"https://live.bilibili.com/{RoomID}",
                    Cookie = plugin.option.Cookie,
                    Postdata = $"roomid={RoomID}&msg={Uri.EscapeDataString(msg.Substring(i, Math.Min(size, msg.Length - i)))}&rnd={GetRnd()}&color=16777215&fontsize=25&mode=1"
                };
                var response = JsonConvert.DeserializeObject<JObject>(new HttpHelper().GetHtml(http).Html);
                // Code "0" means the piece was accepted, so the loop moves on to the next one.
                if (response != null && response["code"]?.ToString() == "0")
                {
                    allow = true;
                    continue;
                }
                // On any other answer, or no answer at all, the remaining pieces are dropped and
                // the failure is reported with the site's message or msg field.
                allow = false;
                BiliBili.pluginInstance.SendMSG("弹幕发送失败：" + (response?["message"] ?? response?["msg"] ?? "无应答"), false);
                return;
            }
        }

        /// <summary>
        /// 欢迎老爷：从“欢迎老爷：NAME进入直播间！”取出名字，套用欢迎模板发送
        /// </summary>
        public static void HYLY(string text)
        {
            // A null text is treated as empty, so it simply fails to match.
            Match m = Regex.Match(text ?? "", "欢迎老爷：(.+)进入直播间！");
            if (m.Success)
            {
                sendDM(plugin.option.LYMB.Replace("%name%", m.Groups[1].Value));
            }
        }

        /// <summary>
        /// 记下“收到 NAME 赠送了N个GIFT，谢谢！”里的名字和礼物，等 TKGift 一并答谢
        /// </summary>
        public static void ReceiveGift(string text)
        {
            // "收到 A 赠送了2个flower，谢谢！" is kept as (A, flower); the count is not stored.
            Match m = Regex.Match(text ?? "", "收到 (.+) 赠送了\\d+个(.+)，谢谢！");
            if (m.Success)
            {
                lock (giftLock)
                {
                    gifts.Add(new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Value));
                }
            }
        }

        /// <summary>
        /// 对记下的每个名字和礼物答谢一次，然后清空
        /// </summary>
        public static void TKGift()
        {
            List<KeyValuePair<string, string>> kept;
            lock (giftLock)
            {
                // Distinct compares name and gift together. A sending flower three times is
                // thanked once, while A's flower and A's rose are thanked separately. The HTTP
                // sends happen outside the lock, so ReceiveGift is never held up by them.
                kept = gifts.Distinct().ToList();
                gifts.Clear();
            }
            foreach (var gift in kept)
            {
                string mould = plugin.option.GDefaultMB;
                // IsGDMB forces the default template. Otherwise a GMBList entry with a matching
                // Name is used, falling back to the default.
                if (!plugin.option.IsGDMB)
                {
                    mould = plugin.option.GMBList.Find(g => g.Name == gift.Value)?.MB ?? mould;
                }
                sendDM(mould.Replace("%name%", gift.Key).Replace("%gift%", gift.Value));
            }
        }

        /// <summary>
        /// 第一条匹配的问答的回答：问题的字在弹幕里出现的比例达到 QLike（1 为全部）；没有匹配时为 null
        /// </summary>
        public static string FindQA(string text)
        {
            foreach (QA qa in plugin.option.QAList)
            {
                if (string.IsNullOrEmpty(qa.Q)) continue;
                // Counts the characters of Q that appear anywhere in the text; decimal keeps the
                // ratio from being truncated. For Q "你好吗" and text "你好", the ratio is 2/3 ≈ 0.667,
                // which matches when QLike ≤ 0.667.
                decimal found = qa.Q.Count(c => (text ?? "").IndexOf(c) >= 0);
                if (found / qa.Q.Length >= plugin.option.QLike)
                {
                    return qa.A;
                }
            }
            return null;
        }

        /// <summary>
        /// 图灵机器人的回复；关键字弹幕和本帐号自己的弹幕不回复（""）
        /// </summary>
        public static string sendTL(string text, string uid)
        {
            // TLKeyWords is a regex, and an empty value disables the filter.
            if (!string.IsNullOrEmpty(plugin.option.TLKeyWords) && Regex.IsMatch(text, plugin.option.TLKeyWords))
            {
                return "";
            }
            if (uid == plugin.option.Uid)
            {
                return "";
            }
            var request = new JObject
            {
                ["reqType"] = 0,
                ["perception"] = new JObject { ["inputText"] = new JObject { ["text"] = text } },
                ["userInfo"] = new JObject { ["apiKey"] = plugin.option.TLApi, ["userId"] = uid }
            };
            var http = new HttpItem
            {
                Method = "POST",
                URL = "http://openapi.tuling123.com/openapi/api/v2",
                ContentType = "application/json",
                Postdata = JsonConvert.SerializeObject(request)
            };
            var response = JsonConvert.DeserializeObject<JObject>(new HttpHelper().GetHtml(http).Html);
            if (response == null)
            {
                return "";
            }
            // Takes the first result's values.text, or "" when it is missing.
            string reply = response["results"]?[0]?["values"]?["text"]?.ToString() ?? "";
            // 图灵的错误码在 10000 以下，正常回复的意图码从 10000 起
            if ((int?)response["intent"]?["code"] < 10000)
            {
                return "图灵出错：" + reply;
            }
            return reply;
        }

        /// <summary>
        /// 依次发送自动发送列表的下一条，最后一条之后从头再来
        /// </summary>
        public static void FK()
        {
            List<string> list = plugin.option.FKList;
            if (list.Count == 0) return;
            // The modulo keeps the index valid if the list has shrunk since the last call: index 5
            // with 3 entries becomes 2.
            fkIndex %= list.Count;
            sendDM(list[fkIndex]);
            fkIndex++;
        }
    }
}
