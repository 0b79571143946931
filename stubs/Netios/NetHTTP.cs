// Stand-in for the outside Netios.NetHTTP library, which no registry here serves: the two calls the
// project makes, done for real with HttpWebRequest. A failed request answers "" (callers take an
// empty answer as none).
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Netios
{
    public class NetHTTP
    {
        public string pub_doGET(string url, Encoding encoding)
        {
            return Send((HttpWebRequest)WebRequest.Create(url), null, encoding);
        }

        public string pub_doPOST(string url, string data, Encoding encoding)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            return Send(request, encoding.GetBytes(data ?? ""), encoding);
        }

        private static string Send(HttpWebRequest request, byte[] body, Encoding encoding)
        {
            try
            {
                request.Timeout = 10000;
                if (body != null)
                {
                    request.ContentLength = body.Length;
                    using (Stream s = request.GetRequestStream())
                        s.Write(body, 0, body.Length);
                }
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), encoding))
                    return reader.ReadToEnd();
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
