// Stand-in for the game's web site and content server, which can't be had here. An HttpListener on
// 127.0.0.1:PORT answers what the launcher asks: /launcher/info, /launcher/login,
// /game/manifest.json and the content files. Users, news and media come from data/ beside it; the
// engine file is the game stand-in, quakelive.exe, built beside it.
// Usage: Site.exe PORT [LAUNCHER_VERSION]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Site
{
    public class Site
    {
        const string Realm = "local";
        readonly string baseUrl;
        readonly Version launcherVersion;
        readonly string dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        readonly HttpListener listener = new HttpListener();

        public Site(int port, string launcherVersion)
        {
            baseUrl = "http://127.0.0.1:" + port;
            this.launcherVersion = new Version(launcherVersion);
            listener.Prefixes.Add(baseUrl + "/");
            listener.Start();
        }

        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: Site.exe PORT [LAUNCHER_VERSION]");
                return;
            }
            Site site = new Site(int.Parse(args[0]), args.Length > 1 ? args[1] : "1.0.0.0");
            Console.WriteLine("Site stand-in at " + site.baseUrl);
            site.Serve();
        }

        public void Serve()
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                byte[] body;
                try
                {
                    body = Answer(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    context.Response.StatusCode = 500;
                    body = Encoding.UTF8.GetBytes(e.Message);
                }
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        byte[] Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
            if (path == "/launcher/info")
                return Json(Info(request.QueryString["version"]));
            if (path == "/launcher/login" && request.HttpMethod == "POST")
                return Json(Login(request, response));

            Dictionary<string, JObject> content = Content();
            if (path == "/game/manifest.json")
                return Json(new JObject(new JProperty("files", new JArray(content.Values))));
            foreach (KeyValuePair<string, JObject> file in content)
            {
                if (path == "/" + file.Value["source"])
                    return File.ReadAllBytes(file.Key);
            }
            response.StatusCode = 404;
            return new byte[0];
        }

        JObject Info(string version)
        {
            Version asked;
            return new JObject(
                new JProperty("REALM", Realm),
                new JProperty("CDN_URL", baseUrl),
                new JProperty("WEB_URL", baseUrl),
                new JProperty("COOKIE_DOMAIN", baseUrl),
                new JProperty("CLIENT_UPDATED", Version.TryParse(version, out asked) && asked >= launcherVersion),
                new JProperty("CLIENT_URL", baseUrl + "/launcher/download"),
                new JProperty("NEWS", JArray.Parse(File.ReadAllText(Path.Combine(dataPath, "news.json")))));
        }

        // Email and password, or the autologin cookies given out at an earlier login with r=1
        JObject Login(HttpListenerRequest request, HttpListenerResponse response)
        {
            Dictionary<string, string> form = new StreamReader(request.InputStream).ReadToEnd().Split('&')
                .Select(pair => pair.Split(new[] { '=' }, 2)).Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1].Replace('+', ' ')));
            Cookie alu = request.Cookies[Realm + "_alu"], alp = request.Cookies[Realm + "_alp"];

            JObject user = JArray.Parse(File.ReadAllText(Path.Combine(dataPath, "users.json"))).Children<JObject>()
                .FirstOrDefault(u => (form["email"] == (string)u["email"] && form["pass"] == (string)u["password"])
                    || (alu != null && alp != null && alu.Value == AutologinUser(u) && alp.Value == AutologinPass(u)));
            if (user == null)
                return new JObject(new JProperty("ECODE", 1), new JProperty("MSG", "Wrong email or password."));

            response.AppendHeader("Set-Cookie", Realm + "_sess=" + Guid.NewGuid().ToString("N") + "; path=/");
            if (form["r"] == "1")
            {
                response.AppendHeader("Set-Cookie", Realm + "_alu=" + AutologinUser(user) + "; path=/");
                response.AppendHeader("Set-Cookie", Realm + "_alp=" + AutologinPass(user) + "; path=/");
            }
            JObject answer = new JObject(
                new JProperty("ECODE", 0),
                new JProperty("LOGGED_IN", true),
                new JProperty("USERNAME", user["username"]),
                new JProperty("XAID", Guid.NewGuid().ToString("N")),
                new JProperty("LEVEL", user["level"]));
            // A user who never saved a config has no BINDS or CVARS
            foreach (string key in new[] { "BINDS", "CVARS" })
            {
                if (user[key] != null)
                    answer[key] = user[key];
            }
            return answer;
        }

        static string AutologinUser(JObject user)
        {
            return Hex(Encoding.UTF8.GetBytes((string)user["email"]));
        }

        static string AutologinPass(JObject user)
        {
            return Hex(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes((string)user["password"])));
        }

        // Each content file and its manifest entry: the engine file, the media for all users in
        // data/content/baseq3 and the media only premium users get in data/content/extended
        Dictionary<string, JObject> Content()
        {
            Dictionary<string, JObject> content = new Dictionary<string, JObject>();
            string engine = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "quakelive.exe");
            content[engine] = Entry(engine, "", "engine/quakelive.exe", "id_engine");
            foreach (string group in new[] { "baseq3", "extended" })
            {
                foreach (string file in Directory.GetFiles(Path.Combine(dataPath, "content", group)))
                {
                    content[file] = Entry(file, "baseq3", "content/" + group + "/" + Path.GetFileName(file), group == "extended" ? "id_extended" : null);
                }
            }
            return content;
        }

        static JObject Entry(string file, string dir, string source, string group)
        {
            byte[] bytes = File.ReadAllBytes(file);
            return new JObject(
                new JProperty("local", Path.GetFileName(file)),
                new JProperty("dir", dir),
                new JProperty("source", source),
                new JProperty("size", bytes.Length),
                new JProperty("chksum", Hex(MD5.Create().ComputeHash(bytes))),
                new JProperty("groups", group == null ? new JArray() : new JArray(group)));
        }

        static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "").ToLower();
        }

        static byte[] Json(JObject value)
        {
            return Encoding.UTF8.GetBytes(value.ToString());
        }
    }
}
