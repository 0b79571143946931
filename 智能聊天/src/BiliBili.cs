/*
 * Logs a client into a live-streaming site's passport API and keeps its access token, refresh
 * token and cookie in the shared `plugin.option` settings. `Work` is the entry point: it checks
 * the stored cookie and falls back to a password login, then pauses itself for ten minutes. Every
 * request is built by `GetHttp`, which carries the current cookie. Each parameter set goes through
 * `Sign`, which adds fixed client fields, a timestamp and an MD5 signature. Responses are parsed
 * by `ParseJson`. A non-zero `code` counts as failure and is reported through
 * `pluginInstance.SendMSG`.
 */
namespace 智能聊天
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    public class BiliBili
    {
        /// <summary>
        /// Earliest moment `Work` may run again. The static constructor sets it to now, so the
        /// first call proceeds.
        /// </summary>
        private static DateTime lockTime;
        public static plugin pluginInstance;
        /// <summary>
        /// Caps repeated warnings at four each and is never reset. Slot 0 counts missing-credential
        /// messages and slot 1 counts failed password logins.
        /// </summary>
        private static int[] tipsCount;

        static BiliBili()
        {
            tipsCount = new int[2];
            lockTime = DateTime.Now;
        }

        public static void Work()
        {
            // Until the ten-minute pause set below has passed, each call does nothing.
            if (lockTime > DateTime.Now)
            {
                return;
            }

            if (string.IsNullOrEmpty(plugin.option.ACCESS_TOKEN) || !CheckCookie())
            {
                // A failed login leaves `lockTime` unchanged, so the next call tries again at
                // once.
                if (!LoginPassword())
                {
                    return;
                }
            }

            lockTime = DateTime.Now.AddSeconds(600d);
        }

        private static HttpItem GetHttp()
        {
            // A fresh item is built per request, so a cookie rebuilt by `ParseCookies` is sent on
            // the next call.
            var http = new HttpItem();
            http.Accept = "*/*";
            http.ContentType = "application/x-www-form-urlencoded";
            http.UserAgent = "bili-universal/6680 CFNetwork/897.15 Darwin/17.5.0";
            http.Referer = $"https://live.bilibili.com/{Operate.RoomID}";
            http.Cookie = plugin.option.Cookie;
            return http;
        }

        private static bool CheckCookie()
        {
            var http = GetHttp();
            http.Method = "GET";
            http.URL = $"https://api.live.bilibili.com/User/getUserInfo?ts=" + Time();
            var result = new HttpHelper().GetHtml(http);
            var response = ParseJson(result.Html);
            if (response == null)
            {
                pluginInstance.SendMSG("CheckCookie异常，尝试进行重新登录", false);
                return false;
            }

            // A response with no `code` field counts as valid. The same pattern holds in every
            // check below.
            if (response["code"] != null && response["code"].ToString() != "0")
            {
                pluginInstance.SendMSG("检测到 Cookie 过期，尝试进行重新登录", false);
                return false;
            }
            return true;

        }

        private static void GetCookie()
        {

            var http = GetHttp();
            http.Method = "GET";
            http.URL = "https://passport.bilibili.com/api/login/sso?" + BuildHttpQuery(Sign(null));
            var result = new HttpHelper().GetHtml(http);
            // Replaces the stored cookie with whatever cookie the response carries.
            plugin.option.Cookie = result.Cookie;
        }

        private static void LoginToken()
        {
            // A token is kept only while more than a day remains. Otherwise it is refreshed, and a
            // password login is the last resort.
            var tokenOk = CheckToken();
            if (!tokenOk)
            {
                pluginInstance.SendMSG("检测到令牌即将过期", false);
                pluginInstance.SendMSG("申请更换令牌", false);
                var refreshOk = Refresh();
                if (!refreshOk)
                {
                    pluginInstance.SendMSG("更换令牌失败", false);
                    pluginInstance.SendMSG("使用帐号密码方式登录", false);
                    LoginPassword();
                }
            }
        }

        private static bool Refresh()
        {
            var payload = new Dictionary<string, string>();
            payload.Add("access_token", plugin.option.ACCESS_TOKEN);
            payload.Add("refresh_token", plugin.option.REFRESH_TOKEN);

            var http = GetHttp();
            http.Method = "POST";
            http.URL = $"https://passport.bilibili.com/api/oauth2/refreshToken";
            http.Postdata = BuildHttpQuery(Sign(payload));
            var result = new HttpHelper().GetHtml(http);
            var response = ParseJson(result.Html);

            if (response == null)
            {
                pluginInstance.SendMSG("Refresh异常", false);
                return false;
            }
            if (response["code"] != null && response["code"].ToString() != "0")
            {
                pluginInstance.SendMSG("续签令牌失败：" + response["message"].ToString(), false);
                return false;
            }
            pluginInstance.SendMSG("续签令牌成功", false);
            // Rebuilds `plugin.option.Cookie` from the cookie list in the response. The tokens
            // stored in `plugin.option` are left as they were.
            var cookie = response["data"]["cookie_info"]["cookies"].ToString();
            ParseCookies(cookie);
            return true;

        }

        private static bool CheckToken()
        {
            var payload = new Dictionary<string, string>();
            payload.Add("access_token", plugin.option.ACCESS_TOKEN);

            var http = GetHttp();
            http.Method = "GET";
            http.URL = $"https://passport.bilibili.com/api/oauth2/info?" + BuildHttpQuery(Sign(payload));
            var result = new HttpHelper().GetHtml(http);
            var response = ParseJson(result.Html);
            if (response == null)
            {
                pluginInstance.SendMSG("CheckToken异常", false);
                return false;
            }

            if (response["code"] != null && response["code"].ToString() != "0")
            {
                pluginInstance.SendMSG("令牌验证失败", false);
                return false;
            }

            // `ts` is the server time in epoch seconds. Adding `expires_in` gives the expiry
            // instant that is shown to the user.
            var timeStamp = int.Parse(response["ts"].ToString());
            var expires_in = int.Parse(response["data"]["expires_in"].ToString());
            var dt = GetTime(timeStamp + expires_in);
            pluginInstance.SendMSG("令牌验证成功，有效期:" + dt.ToString("yyyy-MM-dd HH:mm:ss"), false);
            // 86400 seconds is one day. For example, `expires_in` = 3600 returns false, which
            // makes `LoginToken` ask for a refresh.
            return expires_in > 86400;
        }

        private static bool LoginPassword()
        {
            if (string.IsNullOrEmpty(plugin.option.User) || string.IsNullOrEmpty(plugin.option.Pwd))
            {
                if (tipsCount[0] < 4)
                {
                    pluginInstance.SendMSG("未在插件中填写帐号密码!", false);
                    tipsCount[0]++;
                }
                return false;
            }

            // `GetPublicKey` returns the raw JSON text, so it is parsed again here to read `hash`
            // and `key`.
            var strPublicKeyRsa = GetPublicKey();
            if (!string.IsNullOrEmpty(strPublicKeyRsa))
            {
                var publicKeyRsa = JsonConvert.DeserializeObject<JObject>(strPublicKeyRsa);
                var hash = publicKeyRsa["data"]["hash"].ToString();
                var key = publicKeyRsa["data"]["key"].ToString();
                // Strips the PEM header, footer and newlines, leaving only the base64 body that is
                // passed to `RSACryptoService`.
                key = key.Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----", "").Replace("\n", "").Trim();
                var cryptoService = new RSACryptoService("", key);
                // The server's `hash` is prefixed to the password before encryption. The result
                // goes to `GetToken` as the password field.
                var password = cryptoService.Encrypt(hash + plugin.option.Pwd);
                var result = GetToken(plugin.option.User, password);
                return result;
            }

            return false;
        }

        private static bool GetToken(string username, string password)
        {
            var payload = new Dictionary<string, string>();
            payload.Add("subid", "1");
            payload.Add("permission", "ALL");
            payload.Add("username", username);
            payload.Add("password", password);
            payload.Add("captcha", "");

            var http = GetHttp();
            http.Method = "POST";
            http.URL = "https://passport.bilibili.com/api/v2/oauth2/login";
            // `Sign` runs before the new tokens are stored, so `access_key` still carries the
            // previous `ACCESS_TOKEN`.
            http.Postdata = BuildHttpQuery(Sign(payload));
            var result = new HttpHelper().GetHtml(http);
            var response = ParseJson(result.Html);

            if (response == null)
            {
                pluginInstance.SendMSG("GetToken异常", false);
                return false;
            }


            if (response["code"] != null && response["code"].ToString() != "0")
            {
                if (tipsCount[1] < 4)
                {
                    pluginInstance.SendMSG("帐号登录失败：" + response["message"].ToString(), false);
                    tipsCount[1]++;
                }
                return false;
            }

            pluginInstance.SendMSG("帐号登录成功", false);
            // On success, both tokens and the cookie are overwritten. Later signed requests and
            // `CheckCookie` then use them.
            plugin.option.ACCESS_TOKEN = response["data"]["token_info"]["access_token"].ToString();
            plugin.option.REFRESH_TOKEN = response["data"]["token_info"]["refresh_token"].ToString();
            var cookie = response["data"]["cookie_info"]["cookies"].ToString();
            ParseCookies(cookie);
            return true;
        }

        /// <summary>
        /// A body that is not JSON, such as an error page, counts as no answer: null, like an empty
        /// body.
        /// </summary>
        private static JObject ParseJson(string html)
        {
            try
            {
                // JSON that is not an object, such as an array, throws a serialization exception
                // derived from `JsonException` and also yields null.
                return JsonConvert.DeserializeObject<JObject>(html);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static void ParseCookies(string jsonCookieArr)
        {
            var cookieArr = JsonConvert.DeserializeObject<JArray>(jsonCookieArr);
            var sb = new StringBuilder();
            foreach (var item in cookieArr)
            {
                sb.AppendFormat("{0}={1}; ", item["name"].ToString(), item["value"].ToString());
            }
            // For example, names a and b with values 1 and 2 give "a=1; b=2; ". TrimEnd then
            // removes the trailing space and the semicolon, leaving "a=1; b=2".
            plugin.option.Cookie = sb.ToString().TrimEnd().TrimEnd(';');
        }

        private static string GetPublicKey()
        {
            var http = GetHttp();
            http.Method = "POST";
            http.URL = $"https://passport.bilibili.com/api/oauth2/getKey";
            http.Postdata = BuildHttpQuery(Sign(null));
            var result = new HttpHelper().GetHtml(http);
            var response = ParseJson(result.Html);
            if (response == null)
            {
                pluginInstance.SendMSG("GetPublicKey异常", false);
                return null;
            }
            if (response["code"] != null && response["code"].ToString() != "0")
            {
                pluginInstance.SendMSG("公钥获取失败：" + response["message"].ToString(), false);
                return null;
            }
            // On success the whole response body is returned as a string, not the parsed object.
            return result.Html;
        }

        /// <summary>
        /// A null payload is treated as empty. A payload key that duplicates a default field, such
        /// as `ts` or `appkey`, makes `Dictionary.Add` throw.
        /// </summary>
        private static Dictionary<string, string> Sign(Dictionary<string, string> payload)
        {
            if (payload == null)
            {
                payload = new Dictionary<string, string>();
            }

            var appkey = "YOUR_APP_KEY";
            var secret = "YOUR_APP_SECRET";
            var defaultPayload = new Dictionary<string, string>();
            defaultPayload.Add("access_key", plugin.option.ACCESS_TOKEN);
            defaultPayload.Add("actionKey", "appkey");
            defaultPayload.Add("appkey", appkey);
            defaultPayload.Add("build", "6680");
            defaultPayload.Add("device", "phone");
            defaultPayload.Add("mobi_app", "iphone");
            defaultPayload.Add("platform", "ios");
            defaultPayload.Add("ts", Time());

            foreach (var item in payload)
            {
                defaultPayload.Add(item.Key, item.Value);
            }

            // Any incoming `sign` is dropped so the signature never covers itself.
            if (defaultPayload.ContainsKey("sign"))
            {
                defaultPayload.Remove("sign");
            }

            // Keys are sorted before signing. For `Refresh` the order is `access_key`,
            // `access_token`, `actionKey`, `appkey`, `build`, `device`, `mobi_app`, `platform`,
            // `refresh_token`, `ts`. The signature covers that query string with the secret
            // appended.
            defaultPayload = defaultPayload.OrderBy(m => m.Key).ToDictionary(m => m.Key, m => m.Value);
            var tempStr = BuildHttpQuery(defaultPayload);
            // `sign` is added last, after the sorted fields, and `BuildHttpQuery` emits it at the
            // end.
            defaultPayload.Add("sign", GetMD5(tempStr + secret));
            return defaultPayload;
        }


        /// <summary>
        /// Only values are percent-encoded, so keys must already be URL-safe. Pairs come out in the
        /// dictionary's enumeration order, joined by '&amp;' with no trailing separator.
        /// </summary>
        private static string BuildHttpQuery(Dictionary<string, string> paramDic)
        {
            var sb = new StringBuilder();
            foreach (var item in paramDic)
            {
                var val = Uri.EscapeDataString(item.Value);
                sb.AppendFormat("{0}={1}&", item.Key, val);

            }
            return sb.ToString().TrimEnd('&');
        }


        private static string Time()
        {
            var start = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            // Both instants are in local time, so the difference is whole seconds since the epoch,
            // truncated to an int and sent as the `ts` parameter.
            return ((int)(DateTime.Now - start).TotalSeconds).ToString();
        }

        private static DateTime GetTime(int timeStamp)
        {
            var start = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            // Inverse of `Time`: it adds epoch seconds to the local-time epoch, so the result
            // reads as local time.
            return start.AddSeconds(timeStamp);
        }

        private static string GetMD5(string source)
        {
            byte[] data = Encoding.UTF8.GetBytes(source);
            byte[] data2 = MD5.Create().ComputeHash(data);
            // MD5 yields 16 bytes, which become 32 lowercase hex characters and fit the
            // 40-character capacity.
            var ret = new StringBuilder(40);
            for (int i = 0; i < data2.Length; i++)
            {
                ret.Append(data2[i].ToString("x2"));
            }

            return ret.ToString();
        }
    }
}
