// Stand-in for the QUABEREL server, on 127.0.0.1 at the port given. It answers the agent's three
// requests and writes what it took to files in its folder:
//   POST /agent/register  puk=…                      -> a new agent id (agents.txt: "id puk")
//   POST /agent/lastdate  id=… puk=… type=… date=…   -> lastdates.txt: "id type date"
//   POST /agent/upload?id=…&puk=…&task=…  (a file)   -> uploads/<file name>, uploads.txt: "id task file"
// An empty PUK and an unknown agent get 403 Forbidden.
// Usage: mono QuaberelServer.exe <port> [folder, default the current one]
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace QuaberelServer
{
    public static class Program
    {
        private static string folder;

        public static void Main(string[] args)
        {
            folder = Path.GetFullPath(args.Length > 1 ? args[1] : ".");
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("QUABEREL server stand-in on 127.0.0.1:" + args[0] + ", folder " + folder);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            byte[] body;
            using (var memory = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }
            string path = context.Request.Url.AbsolutePath;
            NameValueCollection query = context.Request.QueryString;
            NameValueCollection form = path == "/agent/upload" ? query : HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body));
            string puk = form["puk"] ?? "";
            lock (typeof(Program))
            {
                if (path == "/agent/register" && puk != "")
                {
                    string id = "AG" + (Lines("agents.txt").Length + 1).ToString("0000");
                    Append("agents.txt", id + " " + puk);
                    Reply(context, id);
                    return;
                }
                if (!Lines("agents.txt").Contains(form["id"] + " " + puk))
                {
                    Console.WriteLine("refused " + path + " " + form["id"]);
                    context.Response.StatusCode = 403;
                    return;
                }
                if (path == "/agent/lastdate")
                {
                    Append("lastdates.txt", form["id"] + " " + form["type"] + " " + form["date"]);
                    Reply(context, "OK");
                }
                else if (path == "/agent/upload")
                {
                    string name = SaveFile(context.Request.ContentType, body);
                    Append("uploads.txt", form["id"] + " " + form["task"] + " " + name);
                    Reply(context, "OK");
                }
                else
                    context.Response.StatusCode = 404;
            }
        }

        /// <summary>Keeps the file part of a multipart/form-data body under uploads/.</summary>
        private static string SaveFile(string contentType, byte[] body)
        {
            byte[] boundary = Encoding.ASCII.GetBytes("\r\n--" + contentType.Substring(contentType.IndexOf("boundary=") + 9).Trim('"'));
            string text = Encoding.ASCII.GetString(body);
            int headerEnd = text.IndexOf("\r\n\r\n") + 4;
            int nameStart = text.IndexOf("filename=\"") + 10;
            string name = text.Substring(nameStart, text.IndexOf('"', nameStart) - nameStart);
            name = name.Substring(Math.Max(name.LastIndexOf('/'), name.LastIndexOf('\\')) + 1);
            int end = IndexOf(body, boundary, headerEnd);
            Directory.CreateDirectory(Path.Combine(folder, "uploads"));
            File.WriteAllBytes(Path.Combine(folder, "uploads", name), body.Skip(headerEnd).Take(end - headerEnd).ToArray());
            return name;
        }

        private static int IndexOf(byte[] data, byte[] part, int from)
        {
            for (int i = from; i + part.Length <= data.Length; i++)
            {
                int j = 0;
                while (j < part.Length && data[i + j] == part[j])
                    j++;
                if (j == part.Length)
                    return i;
            }
            return data.Length;
        }

        private static string[] Lines(string file)
        {
            string path = Path.Combine(folder, file);
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        private static void Append(string file, string line)
        {
            File.AppendAllText(Path.Combine(folder, file), line + Environment.NewLine);
        }

        private static void Reply(HttpListenerContext context, string text)
        {
            byte[] answer = Encoding.UTF8.GetBytes(text);
            context.Response.ContentType = "text/plain";
            context.Response.OutputStream.Write(answer, 0, answer.Length);
        }
    }
}
