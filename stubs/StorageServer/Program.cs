// Stand-in for the plugin server (the storage behind R2_MANIFEST_URL and R2_PUBLIC_BASE), which can't be had
// here: serves one folder's .rbz packages and a manifest of them on 127.0.0.1.
// Usage: mono StorageServer.exe <packages folder> [port, 8765]
//   GET /manifest.json  {"files": {"<name>.rbz": {"size": <bytes>}, ...}}, made from the folder at each request
//   GET /<name>         that file's bytes; anything else 404. The query string is ignored.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace StorageServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string folder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
            string port = args.Length > 1 ? args[1] : "8765";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Serving {0} on http://127.0.0.1:{1}/", folder, port);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Serve(Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'), folder, context.Response);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Serve(string name, string folder, HttpListenerResponse response)
        {
            byte[] body;
            if (name == "manifest.json")
            {
                Dictionary<string, object> files = new Dictionary<string, object>();
                foreach (string file in Directory.GetFiles(folder, "*.rbz"))
                {
                    files[Path.GetFileName(file)] = new Dictionary<string, object> { { "size", new FileInfo(file).Length } };
                }
                string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "files", files } });
                body = Encoding.UTF8.GetBytes(json);
                response.ContentType = "application/json";
            }
            else if (name.Length > 0 && name.IndexOfAny(new[] { '/', '\\' }) < 0 && File.Exists(Path.Combine(folder, name)))
            {
                body = File.ReadAllBytes(Path.Combine(folder, name));
            }
            else
            {
                response.StatusCode = 404;
                return;
            }
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
