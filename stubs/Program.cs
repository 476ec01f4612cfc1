// Stand-in for the two web servers that can't be had here: the documents server (sign-in, account
// list and info, document list and download, from a JSON data file) and the update server (any other
// path is served from a folder, with the file's Last-Modified).
// Usage: mono Ged.Stub.exe <data file> <files folder> http://127.0.0.1:<port>/
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Ged.Stub
{
    public static class Program
    {
        static JObject data;
        static string dataFolder, filesFolder;
        static Dictionary<string, JToken> sessions = new Dictionary<string, JToken>();

        public static void Main(string[] args)
        {
            data = JObject.Parse(File.ReadAllText(args[0]));
            dataFolder = Path.GetDirectoryName(Path.GetFullPath(args[0]));
            filesFolder = args[1];
            var listener = new HttpListener();
            listener.Prefixes.Add(args[2]);
            listener.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    context.Response.StatusCode = 500;
                    Console.Error.WriteLine(e);
                }
                context.Response.Close();
            }
        }

        static void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/');
            string[] parts = path.Split('/');
            if (request.HttpMethod == "POST" && path == "Account/AppLogin")
            {
                JObject body = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd());
                JToken found = data["Users"].FirstOrDefault(u => (string)u["Email"] == (string)body["Email"] && (string)u["Password"] == (string)body["Password"]);
                if (found != null)
                {
                    string token = Guid.NewGuid().ToString("N");
                    sessions[token] = found;
                    response.AppendHeader("Set-Cookie", ".ASPXAUTH=" + token + "; path=/");
                }
                return;
            }

            if (parts.Length != 2 || (parts[0] != "TApi" && parts[1] != "DocumentList" && parts[1] != "Download"))
            {
                string file = Path.Combine(filesFolder, path);
                if (!File.Exists(file))
                {
                    response.StatusCode = 404;
                    return;
                }
                response.AddHeader("Last-Modified", File.GetLastWriteTimeUtc(file).ToString("R"));
                if (request.HttpMethod != "HEAD")
                    Send(response, File.ReadAllBytes(file));
                return;
            }

            Cookie cookie = request.Cookies[".ASPXAUTH"];
            JToken user;
            if (cookie == null || !sessions.TryGetValue(cookie.Value, out user))
            {
                response.StatusCode = 401;
                return;
            }
            if (path == "TApi/AccountList")
            {
                Send(response, user["Accounts"]);
                return;
            }

            string name = parts[0] == "TApi" ? request.QueryString["account"] : parts[0];
            JToken account = user["Accounts"].Any(a => (string)a == name) ? data["Accounts"][name] : null;
            if (account == null)
            {
                response.StatusCode = 404;
            }
            else if (path == "TApi/AccountInfo")
            {
                Send(response, new JObject { ["Users"] = account["Users"], ["Cupboards"] = account["Cupboards"], ["Types"] = account["Types"] });
            }
            else if (parts[1] == "DocumentList")
            {
                long fromId = long.Parse(request.QueryString["fromId"]);
                var documents = account["Documents"].Where(d => (long)d["Id"] > fromId).OrderBy(d => (long)d["Id"]).ToList();
                Send(response, new JObject { ["NbDocuments"] = documents.Count, ["Documents"] = new JArray(documents) });
            }
            else
            {
                JToken document = account["Documents"].FirstOrDefault(d => (string)d["Id"] == request.QueryString["documentId"]);
                if (document == null)
                    response.StatusCode = 404;
                else
                    Send(response, File.ReadAllBytes(Path.Combine(dataFolder, (string)document["File"])));
            }
        }

        static void Send(HttpListenerResponse response, JToken json)
        {
            response.ContentType = "application/json";
            Send(response, Encoding.UTF8.GetBytes(json.ToString()));
        }

        static void Send(HttpListenerResponse response, byte[] bytes)
        {
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
