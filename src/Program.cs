using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BooksHost
{
    // The host's start and the shared pieces the importers use: where the data lives,
    // new book ids and JSON strings. Windows starts it from "Open with" as readr.exe "%1";
    // then it serves the library to the reader over local HTTP.
    internal static class Program
    {
        // READR_DATA moves the data folder, e.g. for a portable copy or a test run.
        public static string DataDir
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("READR_DATA");
                if (!string.IsNullOrEmpty(dir)) return dir;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "readr");
            }
        }

        // One folder per book.
        public static string LibDir
        {
            get { return Path.Combine(DataDir, "library"); }
        }

        // Hex digits only, so an id is safe in a URL and as a folder name.
        public static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }

        public static string Json(string s)
        {
            return new JavaScriptSerializer().Serialize(s);
        }

        public static void Main(string[] args)
        {
            Directory.CreateDirectory(LibDir);
            // Before anything touches the links, or the first save would drop the saved ones.
            Links.Load();
            Links.RegisterOpenWith(typeof(Program).Assembly.Location);
            foreach (string file in args)
            {
                // A refused file prints why; the other files go on.
                try { Console.WriteLine(Links.Link(file)); }
                catch (Exception e) { Console.WriteLine(e.Message); }
            }
            string port = Environment.GetEnvironmentVariable("READR_PORT");
            string url = "http://localhost:" + (string.IsNullOrEmpty(port) ? "8642" : port) + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Console.WriteLine(url);
            // Requests run concurrently; Links and ZipCache lock what they share.
            while (true) ThreadPool.QueueUserWorkItem(Handle, listener.GetContext());
        }

        // POST /links (body: a file's path), GET /links, GET|DELETE /links/{id}, GET /books/{id}/{rest}.
        private static void Handle(object state)
        {
            var ctx = (HttpListenerContext)state;
            string method = ctx.Request.HttpMethod;
            // AbsolutePath keeps the URL escapes; Links.Open unescapes EPUB entry names itself.
            string[] p = ctx.Request.Url.AbsolutePath.Split(new[] { '/' }, 4);
            try
            {
                if (p.Length == 2 && p[1] == "links" && method == "POST")
                {
                    string book;
                    try
                    {
                        using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                            book = Links.Link(r.ReadToEnd());
                    }
                    catch (Exception e) { Send(ctx, 400, "text/plain", e.Message); return; }
                    Send(ctx, 200, "application/json", book);
                }
                else if (p.Length == 2 && p[1] == "links" && method == "GET")
                    Send(ctx, 200, "application/json", Links.StatusJson());
                else if (p.Length == 3 && p[1] == "links" && method == "GET")
                {
                    string path = Links.OriginalPath(p[2]);
                    if (path == null) Send(ctx, 404, "text/plain", "Not found.");
                    else Send(ctx, 200, "application/json", "{\"path\":" + Json(path) + "}");
                }
                else if (p.Length == 3 && p[1] == "links" && method == "DELETE" && Links.Has(p[2]))
                {
                    Links.Remove(p[2]);
                    Send(ctx, 200, "application/json", "{}");
                }
                else if (p.Length == 4 && p[1] == "books" && method == "GET")
                {
                    string mimeName;
                    bool notFound;
                    using (Stream s = Links.Open(p[2], p[3], out mimeName, out notFound))
                    {
                        if (s == null)
                        {
                            Send(ctx, 404, "text/plain", notFound ? "The original file is missing." : "Not found.");
                            return;
                        }
                        ctx.Response.ContentType = System.Web.MimeMapping.GetMimeMapping(mimeName);
                        ctx.Response.ContentLength64 = s.Length;
                        s.CopyTo(ctx.Response.OutputStream);
                        ctx.Response.Close();
                    }
                }
                else Send(ctx, 404, "text/plain", "Not found.");
            }
            // An exception must not leave the thread pool, which would end the program.
            catch (Exception e) { try { Send(ctx, 500, "text/plain", e.Message); } catch { } }
        }

        private static void Send(HttpListenerContext ctx, int status, string type, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }
}
