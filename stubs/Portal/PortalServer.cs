// Stand-in of the product's portal: the vendor's REST server that CyleNor talks to is NOT this code.
// This is a small working replacement for tests and local runs. PortalServer holds the HttpListener,
// the in-memory state (tokens, devices, face verification, received logs) loaded from portal.json,
// and the in-process API that tests use (Start, BaseUrl, ReceivedLogs, Dispose).
// The routes and their answers are in PortalServer.Routes.cs.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNor.Portal
{
    public sealed partial class PortalServer : IDisposable
    {
        private readonly object _lock = new object();
        private readonly JObject _data;
        private readonly List<Account> _accounts = new List<Account>();
        private readonly Dictionary<string, Account> _tokens = new Dictionary<string, Account>();
        private readonly Dictionary<string, Account> _faceTickets = new Dictionary<string, Account>();
        private readonly List<JObject> _logs = new List<JObject>();
        private readonly List<Route> _routes = new List<Route>();
        private HttpListener _listener;

        /// <summary>Base URL once started, e.g. "http://127.0.0.1:5080/".</summary>
        public string BaseUrl { get; private set; }

        public PortalServer(string dataPath = null)
        {
            if (string.IsNullOrEmpty(dataPath))
            {
                string dir = Path.GetDirectoryName(typeof(PortalServer).Assembly.Location);
                dataPath = Path.Combine(string.IsNullOrEmpty(dir) ? AppContext.BaseDirectory : dir, "portal.json");
            }
            _data = JObject.Parse(File.ReadAllText(dataPath, Encoding.UTF8));
            foreach (JObject a in _data["accounts"]) _accounts.Add(new Account(a));
            RegisterRoutes();
        }

        /// <summary>Copies of the log entries received on app/logs (a snapshot).</summary>
        public IReadOnlyList<JObject> ReceivedLogs
        {
            get { lock (_lock) return _logs.Select(l => (JObject)l.DeepClone()).ToList(); }
        }

        /// <summary>Starts listening on 127.0.0.1; port 0 picks a free port. Returns BaseUrl.</summary>
        public string Start(int port = 0)
        {
            lock (_lock)
            {
                if (_listener != null) throw new InvalidOperationException("PortalServer is already started");
                for (int attempt = 0; ; attempt++)
                {
                    int p = port != 0 ? port : FreePort();
                    var listener = new HttpListener();
                    listener.Prefixes.Add("http://127.0.0.1:" + p + "/");
                    try
                    {
                        listener.Start();
                    }
                    catch (HttpListenerException) when (port == 0 && attempt < 5)
                    {
                        listener.Close(); // the free port was taken meanwhile: try another
                        continue;
                    }
                    _listener = listener;
                    BaseUrl = "http://127.0.0.1:" + p + "/";
                    new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "portal-accept" }.Start();
                    return BaseUrl;
                }
            }
        }

        public void Dispose()
        {
            HttpListener listener;
            lock (_lock) { listener = _listener; _listener = null; }
            if (listener == null) return;
            try { listener.Stop(); } catch (Exception) { }
            try { listener.Close(); } catch (Exception) { }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void AcceptLoop(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { if (!listener.IsListening) break; continue; }
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        private void Serve(HttpListenerContext ctx)
        {
            Reply reply;
            try { reply = Dispatch(ctx.Request); }
            catch (Exception ex)
            {
                reply = Reply.Json(new JObject { ["status"] = "error", ["msg"] = "服务器内部错误", ["error"] = ex.Message }, 500);
            }
            try
            {
                ctx.Response.StatusCode = reply.Status;
                ctx.Response.ContentType = reply.ContentType;
                if (reply.FileName != null)
                    ctx.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + reply.FileName + "\"");
                ctx.Response.ContentLength64 = reply.Body.Length;
                ctx.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            }
            catch (Exception) { } // the caller went away
            finally { try { ctx.Response.Close(); } catch (Exception) { } }
        }

        private Reply Dispatch(HttpListenerRequest raw)
        {
            string path = raw.Url.AbsolutePath.Trim('/');
            string[] segs = path.Length == 0 ? new string[0] : path.Split('/').Select(Uri.UnescapeDataString).ToArray();
            bool pathKnown = false;
            foreach (Route route in _routes)
            {
                Dictionary<string, string> args = route.Match(segs);
                if (args == null) continue;
                pathKnown = true;
                if (!string.Equals(route.Method, raw.HttpMethod, StringComparison.OrdinalIgnoreCase)) continue;
                var req = new Req(raw, args);
                if (route.Auth)
                {
                    req.Account = Authenticate(raw, out req.Token);
                    if (req.Account == null)
                        return Reply.Json(new JObject { ["status"] = "error", ["msg"] = "未登录或登录已过期", ["error"] = "unauthorized" }, 401);
                }
                return route.Handler(req);
            }
            return pathKnown
                ? Reply.Json(new JObject { ["status"] = "error", ["msg"] = "请求方法不允许" }, 405)
                : Reply.Json(new JObject { ["status"] = "error", ["msg"] = "接口不存在" }, 404);
        }

        /// <summary>Accepts "Authorization: Bearer &lt;token&gt;", the token type the login answer names.</summary>
        private Account Authenticate(HttpListenerRequest raw, out string token)
        {
            token = (raw.Headers["Authorization"] ?? "").Trim();
            if (!token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
            token = token.Substring(7).Trim();
            if (token.Length == 0) return null;
            lock (_lock) return _tokens.TryGetValue(token, out Account acc) ? acc : null;
        }

        private void Map(string method, string pattern, bool auth, Func<Req, Reply> handler)
        {
            _routes.Add(new Route { Method = method, Segments = pattern.Split('/'), Auth = auth, Handler = handler });
        }

        private sealed class Route
        {
            public string Method;
            public string[] Segments;
            public bool Auth;
            public Func<Req, Reply> Handler;

            /// <summary>Case-sensitive match; "{name}" captures one non-empty segment. Null when no match.</summary>
            public Dictionary<string, string> Match(string[] segs)
            {
                if (segs.Length != Segments.Length) return null;
                var args = new Dictionary<string, string>();
                for (int i = 0; i < segs.Length; i++)
                {
                    string s = Segments[i];
                    if (s.StartsWith("{") && s.EndsWith("}"))
                    {
                        if (segs[i].Length == 0) return null;
                        args[s.Substring(1, s.Length - 2)] = segs[i];
                    }
                    else if (!string.Equals(s, segs[i], StringComparison.Ordinal)) return null;
                }
                return args;
            }
        }

        /// <summary>One request: route arguments, query, form fields (urlencoded or JSON body), the caller's account.</summary>
        private sealed class Req
        {
            public readonly HttpListenerRequest Raw;
            public readonly Dictionary<string, string> Args;
            public readonly NameValueCollection Query;
            public readonly NameValueCollection Form = new NameValueCollection();
            public Account Account;
            public string Token;

            public Req(HttpListenerRequest raw, Dictionary<string, string> args)
            {
                Raw = raw;
                Args = args;
                Query = HttpUtility.ParseQueryString(raw.Url.Query);
                if (!raw.HasEntityBody) return;
                string body;
                using (var reader = new StreamReader(raw.InputStream, raw.ContentEncoding ?? Encoding.UTF8))
                    body = reader.ReadToEnd();
                if ((raw.ContentType ?? "").Contains("json") && body.TrimStart().StartsWith("{"))
                {
                    foreach (var p in JObject.Parse(body).Properties())
                        Form[p.Name] = p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.ToString(Formatting.None);
                }
                else Form = HttpUtility.ParseQueryString(body);
            }

            /// <summary>A form field, else a query field, else null.</summary>
            public string F(string name) => Form[name] ?? Query[name];
        }

        private sealed class Reply
        {
            public int Status = 200;
            public string ContentType;
            public byte[] Body;
            public string FileName;

            public static Reply Json(JToken body, int status = 200) => new Reply
            {
                Status = status,
                ContentType = "application/json; charset=utf-8",
                Body = Encoding.UTF8.GetBytes(body.ToString(Formatting.None))
            };

            public static Reply Html(string html, int status = 200) => new Reply
            {
                Status = status,
                ContentType = "text/html; charset=utf-8",
                Body = Encoding.UTF8.GetBytes(html)
            };

            public static Reply Bytes(byte[] body, string contentType, string fileName = null) => new Reply
            {
                ContentType = contentType, Body = body, FileName = fileName
            };
        }

        /// <summary>An account of portal.json with its live state; guarded by PortalServer._lock.</summary>
        private sealed class Account
        {
            public readonly JObject Data;
            public readonly string Uid;
            public readonly int DeviceLimit;
            public readonly HashSet<string> BannedDevices;
            public readonly List<JObject> Devices;
            public bool FaceVerified;

            public Account(JObject data)
            {
                Data = data;
                Uid = (string)data["uid"];
                DeviceLimit = (int?)data["device_limit"] ?? 2;
                BannedDevices = new HashSet<string>((data["banned_devices"] as JArray)?.Select(t => (string)t) ?? new string[0]);
                Devices = (data["devices"] as JArray)?.OfType<JObject>().Select(d => (JObject)d.DeepClone()).ToList() ?? new List<JObject>();
                FaceVerified = (bool?)data["face_verified"] ?? false;
            }

            public string S(string key) => (string)Data[key] ?? "";
        }
    }
}
