// Stand-in for the plug-in's outside HTTP helper (HttpHelper, HttpItem, HttpResult), which no registry
// here serves: the members the plug-in calls, done for real with HttpWebRequest (HTTP and HTTPS).
// Html is the answer's body, "" when the request fails; Cookie the answer's cookies as "name=value; name=value".
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

public class HttpItem
{
    public string URL { get; set; }
    public string Method { get; set; } = "GET";
    public string Accept { get; set; }
    public string ContentType { get; set; }
    public string UserAgent { get; set; }
    public string Referer { get; set; }
    public string Cookie { get; set; }
    public string Postdata { get; set; }
}

public class HttpResult
{
    public string Html { get; set; } = "";
    public string Cookie { get; set; } = "";
}

public class HttpHelper
{
    public HttpResult GetHtml(HttpItem item)
    {
        var result = new HttpResult();
        try
        {
            var request = (HttpWebRequest)WebRequest.Create(item.URL);
            request.Method = item.Method ?? "GET";
            request.Timeout = 15000;
            request.Accept = item.Accept;
            request.ContentType = item.ContentType;
            request.UserAgent = item.UserAgent;
            request.Referer = item.Referer;
            if (!string.IsNullOrEmpty(item.Cookie))
                request.Headers[HttpRequestHeader.Cookie] = item.Cookie;
            if (request.Method != "GET" && item.Postdata != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(item.Postdata);
                request.ContentLength = body.Length;
                using (Stream s = request.GetRequestStream())
                    s.Write(body, 0, body.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                result.Html = reader.ReadToEnd();
                string[] cookies = response.Headers.GetValues("Set-Cookie") ?? new string[0];
                result.Cookie = string.Join("; ", cookies.Select(c => c.Split(';')[0].Trim()));
            }
        }
        catch (Exception)
        {
            result.Html = "";
        }
        return result;
    }
}
