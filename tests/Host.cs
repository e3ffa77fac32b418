using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace BooksHost.Tests
{
    // The built readr.exe started under Mono as the README starts it, on the given data folder
    // and a free port. Dispose stops it.
    internal sealed class Host : IDisposable
    {
        public readonly string Url;
        public readonly List<string> Output = new List<string>();
        private readonly Process proc;

        public Host(string data, params string[] files)
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string port = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
            free.Stop();
            Url = "http://localhost:" + port + "/";
            string args = "\"" + typeof(Links).Assembly.Location + "\"";
            foreach (string f in files) args += " \"" + f + "\"";
            var psi = new ProcessStartInfo("mono", args) { UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["READR_DATA"] = data;
            psi.EnvironmentVariables["READR_PORT"] = port;
            proc = Process.Start(psi);
            // Main prints a line a file, then the address once it serves.
            string line;
            while ((line = proc.StandardOutput.ReadLine()) != null && line != Url) Output.Add(line);
        }

        // Any status comes back as a reply; only a failed connection throws.
        public Reply Call(string method, string path, string body = null)
        {
            var rq = (HttpWebRequest)WebRequest.Create(Url + path);
            rq.Method = method;
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                using (Stream s = rq.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse res;
            try { res = (HttpWebResponse)rq.GetResponse(); }
            catch (WebException e)
            {
                if (e.Response == null) throw;
                res = (HttpWebResponse)e.Response;
            }
            using (res)
            using (var ms = new MemoryStream())
            {
                res.GetResponseStream().CopyTo(ms);
                return new Reply { Status = (int)res.StatusCode, Type = res.ContentType, Body = ms.ToArray() };
            }
        }

        // Links a file over HTTP and returns its id.
        public string Link(string file)
        {
            Reply r = Call("POST", "links", file);
            Assert.Equal(200, r.Status);
            return Regex.Match(r.Text, "\"id\":\"(\\w+)\"").Groups[1].Value;
        }

        public void Dispose()
        {
            if (!proc.HasExited) proc.Kill();
            proc.WaitForExit();
        }

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "readr-" + Program.NewId());
            Directory.CreateDirectory(dir);
            return dir;
        }

        // An EPUB is a ZIP; each pair is an entry's name and its text.
        public static string Epub(string path, params string[] entries)
        {
            // File.Create truncates an existing file, so a rewrite happens in place.
            using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
                for (int i = 0; i < entries.Length; i += 2)
                    using (var w = new StreamWriter(zip.CreateEntry(entries[i]).Open()))
                        w.Write(entries[i + 1]);
            return path;
        }
    }

    internal sealed class Reply
    {
        public int Status;
        public string Type;
        public byte[] Body;

        public string Text
        {
            get { return Encoding.UTF8.GetString(Body); }
        }
    }
}
