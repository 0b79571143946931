// Stand-in for the outside Hprose RPC client, which no registry here serves: the members the project
// calls. Wire format (spoken by stubs/ufc): per call one TCP connection, one JSON line
// {"method": name, "args": [...]} out, one JSON line {"result": value} or {"error": text} back.
using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Hprose.Client
{
    public delegate void HproseErrorEvent(string name, Exception e);

    public class HproseClient
    {
        private readonly string host;
        private readonly int port;

        public event HproseErrorEvent OnError;

        private HproseClient(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        public static HproseClient Create(string uri)
        {
            // Only host and port are kept, so every scheme gives the same one-connection-per-call
            // TCP exchange; Hprose's own Create picks an HTTP or TCP client by the uri's scheme.
            var u = new Uri(uri);
            return new HproseClient(u.Host, u.Port);
        }

        public T UseService<T>()
        {
            return (T)new ServiceProxy(this, typeof(T)).GetTransparentProxy();
        }

        public object Invoke(string name, params object[] args)
        {
            JToken result = Call(name, args);
            return result is JValue value ? value.Value : result;
        }

        private JToken Call(string name, object[] args)
        {
            try
            {
                using (var tcp = new TcpClient())
                {
                    tcp.Connect(host, port);
                    tcp.ReceiveTimeout = 10000;
                    var stream = tcp.GetStream();
                    var request = JsonConvert.SerializeObject(new { method = name, args = args ?? new object[0] }) + "\n";
                    var bytes = Encoding.UTF8.GetBytes(request);
                    stream.Write(bytes, 0, bytes.Length);
                    var line = new StreamReader(stream, Encoding.UTF8).ReadLine();
                    if (line == null)
                        throw new IOException("no answer to " + name);
                    var answer = JObject.Parse(line);
                    if (answer["error"] != null)
                        throw new Exception(answer["error"].ToString());
                    return answer["result"];
                }
            }
            catch (Exception e)
            {
                OnError?.Invoke(name, e);
                throw;
            }
        }

        private class ServiceProxy : RealProxy
        {
            private readonly HproseClient client;

            public ServiceProxy(HproseClient client, Type type) : base(type)
            {
                this.client = client;
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                var method = (MethodInfo)call.MethodBase;
                try
                {
                    JToken result = client.Call(method.Name, call.InArgs);
                    object value = method.ReturnType == typeof(void) || result == null || result.Type == JTokenType.Null
                        ? null : result.ToObject(method.ReturnType);
                    return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
                }
                catch (Exception e)
                {
                    return new ReturnMessage(e, call);
                }
            }
        }
    }
}
