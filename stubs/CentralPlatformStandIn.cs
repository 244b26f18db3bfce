// Stand-in for the central platform (中台) and its app center, servers that can't be had here: one
// HttpListener on 127.0.0.1:8000, also answering as appcenter.example:8000 (a hosts entry points
// that name here). It issues tokens for the configured AppKey and AppSecret, accepts task and bill
// calls only with a token it issued, records the task IDs it receives, and lists the applications
// registered for an AppKey.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public sealed class CentralPlatformStandIn
    {
        public const string Address = "http://127.0.0.1:8000";

        private readonly HttpListener listener = new HttpListener();
        private readonly string appKey;
        private readonly string appSecret;
        private readonly List<string[]> applications = new List<string[]>();
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly List<int> receivedTaskIds = new List<int>();

        public CentralPlatformStandIn(string appKey, string appSecret)
        {
            this.appKey = appKey;
            this.appSecret = appSecret;
        }

        /// <summary>The task IDs received so far, in order.</summary>
        public List<int> ReceivedTaskIds
        {
            get { lock (receivedTaskIds) return new List<int>(receivedTaskIds); }
        }

        public void RegisterApplication(string appName, string applicationAppKey)
        {
            applications.Add(new[] { appName, applicationAppKey });
        }

        public void Start()
        {
            listener.Prefixes.Add(Address + "/");
            listener.Prefixes.Add("http://appcenter.example:8000/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                JObject reply;
                try
                {
                    reply = Answer(context.Request, body);
                }
                catch (Exception ex)
                {
                    reply = Reply("400", ex.Message);
                }
                byte[] answer = Encoding.UTF8.GetBytes(reply.ToString());
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        private JObject Answer(HttpListenerRequest request, string body)
        {
            string path = request.Url.AbsolutePath;
            if (path == "/api/auth/access-token")
            {
                if (request.QueryString["appKey"] != appKey || request.QueryString["appSecret"] != appSecret)
                {
                    return Reply("40001", "appKey or appSecret is wrong");
                }
                string token = Guid.NewGuid().ToString("N");
                tokens.Add(token);
                JObject issued = Reply("0", "OK");
                issued["token"] = token;
                return issued;
            }
            if (path == "/admin/application/query/byAppKey")
            {
                string wanted = (string)JObject.Parse(body)["appKey"];
                JObject list = Reply("0", "OK");
                list["applicationList"] = new JArray(applications.Where(a => a[1] == wanted)
                    .Select(a => new JObject { { "appName", a[0] }, { "appKey", a[1] } }));
                return list;
            }
            if (!path.StartsWith("/api/"))
            {
                return Reply("404", "no such API: " + path);
            }
            if (!tokens.Contains(request.Headers["Access-Token"] ?? ""))
            {
                return Reply("40101", "invalid Access-Token");
            }
            JObject sent = JObject.Parse(body);
            if (path == "/api/task")
            {
                lock (receivedTaskIds) receivedTaskIds.Add((int)sent["taskId"]);
                return Reply("0", "OK");
            }
            JObject echo = Reply("0", "OK");
            echo["api"] = path.Substring("/api/".Length);
            echo["method"] = request.HttpMethod;
            echo["body"] = sent;
            echo["headers"] = new JObject(request.Headers.AllKeys.Select(k => new JProperty(k, request.Headers[k])));
            return echo;
        }

        private static JObject Reply(string code, string message)
        {
            return new JObject { { "code", code }, { "message", message } };
        }
    }
}
