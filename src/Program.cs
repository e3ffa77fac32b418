using System;
using System.IO;
using System.Web.Script.Serialization;

namespace BooksHost
{
    // The host's start and the shared pieces the importers use: where the data lives,
    // new book ids and JSON strings. Windows starts it from "Open with" as readr.exe "%1".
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
        }
    }
}
