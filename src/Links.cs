using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BooksHost
{
    // "Link a file" import: don't copy anything — point at the original file.
    // The EPUB/PDF stays wherever it lives; readr. records its path (links.json in the
    // data dir) and serves bytes straight out of it — EPUBs read entry-by-entry from the
    // shared archive cache, PDFs stream the file. Removing a linked entry forgets the
    // link only; it never touches the original file.

    internal class LinkInfo
    {
        public string path;
        public string kind; // epub | pdf
        /// <summary>
        /// UTC ticks.
        /// </summary>
        public long added;
    }

    internal static class Links
    {
        private static Dictionary<string, LinkInfo> map = new Dictionary<string, LinkInfo>();
        private static readonly object gate = new object();

        private static string LinksFile
        {
            get { return Path.Combine(Program.DataDir, "links.json"); }
        }

        public static void Load()
        {
            try
            {
                // A missing file keeps the current map. Any read or parse failure, or a file
                // holding null, gives an empty map.
                if (File.Exists(LinksFile))
                    map = new JavaScriptSerializer().Deserialize<Dictionary<string, LinkInfo>>(
                              File.ReadAllText(LinksFile, Encoding.UTF8)) ?? new Dictionary<string, LinkInfo>();
            }
            catch { map = new Dictionary<string, LinkInfo>(); }
        }

        private static void Save()
        {
            // Write to a temp file, then swap it in, so an interrupted write leaves the previous
            // links.json whole. File.Replace needs an existing target, hence Move on first save.
            string tmp = LinksFile + ".tmp";
            File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(map), Encoding.UTF8);
            if (File.Exists(LinksFile)) File.Replace(tmp, LinksFile, null);
            else File.Move(tmp, LinksFile);
        }

        public static bool Has(string id) { lock (gate) return map.ContainsKey(id); }

        // Validate and record a linked file; returns the book JSON.
        public static string Link(string fullPath)
        {
            fullPath = Path.GetFullPath(fullPath);
            string ext = Path.GetExtension(fullPath).ToLowerInvariant();
            if (ext != ".epub" && ext != ".pdf")
                throw new IOException("readr. opens EPUB and PDF files.");
            string kind = ext == ".pdf" ? "pdf" : "epub";
            lock (gate)
            {
                // Paths compare case-insensitively as on Windows; relinking the same file returns
                // its existing id with existing=true and writes nothing.
                foreach (var kv in map)
                    if (string.Equals(kv.Value.path, fullPath, StringComparison.OrdinalIgnoreCase))
                        return Result(kv.Key, kind, true); // already linked: same card
                if (kind == "epub")
                {
                    // A file that is not a ZIP throws here and nothing is recorded.
                    using (var zip = System.IO.Compression.ZipFile.OpenRead(fullPath))
                    {
                        if (zip.GetEntry("META-INF/container.xml") == null)
                            throw new IOException("This file isn't a valid EPUB.");
                    }
                }
                string id = Program.NewId();
                Directory.CreateDirectory(Path.Combine(Program.LibDir, id)); // per-book folder
                map[id] = new LinkInfo { path = fullPath, kind = kind, added = DateTime.UtcNow.Ticks };
                Save();
                return Result(id, kind, false);
            }
        }

        private static string Result(string id, string kind, bool existing)
        {
            // Only the id needs escaping; kind is always "pdf" or "epub". Example:
            // {"id":"…","kind":"pdf","file":"book.pdf","linked":true,"existing":false}.
            return "{\"id\":" + Program.Json(id) + ",\"kind\":\"" + kind + "\"," +
                   (kind == "pdf" ? "\"file\":\"book.pdf\"" : "\"root\":\"content\"") +
                   ",\"linked\":true,\"existing\":" + (existing ? "true" : "false") + "}";
        }

        // Forget a link. Only the record goes; the original file is never touched.
        public static void Remove(string id)
        {
            lock (gate)
            {
                // An unknown id is a no-op and causes no save.
                if (!map.ContainsKey(id)) return;
                map.Remove(id);
                Save();
            }
            // Closed after leaving the links lock, so the two gates are never nested.
            ZipCache.Close(id);
        }

        public static string OriginalPath(string id)
        {
            LinkInfo li;
            lock (gate) return map.TryGetValue(id, out li) ? li.path : null;
        }

        // Missing links stay listed (reported with "exists":false).
        public static string StatusJson()
        {
            var sb = new StringBuilder("{");
            lock (gate)
            {
                bool first = true;
                foreach (var kv in map)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // Existence is checked on every call, so a file that comes back is reported
                    // again without relinking.
                    sb.Append(Program.Json(kv.Key)).Append(":{\"path\":").Append(Program.Json(kv.Value.path))
                      .Append(",\"exists\":").Append(File.Exists(kv.Value.path) ? "true" : "false").Append('}');
                }
            }
            return sb.Append('}').ToString();
        }

        // Resolve one request to a stream, or null (notFound set when the original file is gone).
        public static Stream Open(string id, string rest, out string mimeName, out bool notFound)
        {
            mimeName = rest;
            notFound = false;
            LinkInfo li;
            // Only the map lookup is locked; file checks and reads run outside it, and ZipCache is
            // never called while this gate is held.
            lock (gate) { if (!map.TryGetValue(id, out li)) return null; }
            if (li.kind == "pdf")
            {
                // A PDF serves only the name book.pdf; anything else returns null with notFound
                // left false.
                if (rest != "book.pdf") return null;
                if (!File.Exists(li.path)) { notFound = true; return null; }
                // Shared open so other readers of the file are not blocked.
                return new FileStream(li.path, FileMode.Open, FileAccess.Read,
                                      FileShare.Read | FileShare.Write | FileShare.Delete,
                                      65536, FileOptions.SequentialScan);
            }
            // EPUB: content/<entry>. The entry bytes are served straight out of the
            // original archive by the shared ZipCache — no extraction, nothing ever written there.
            if (!rest.StartsWith("content/")) return null;
            // Entry names arrive URL-escaped, e.g. "content/OEBPS/ch%201.xhtml" reads entry
            // "OEBPS/ch 1.xhtml".
            string entryName = Uri.UnescapeDataString(rest.Substring("content/".Length));
            byte[] data = ZipCache.Read(id, li.path, entryName, out notFound);
            if (data != null) return new MemoryStream(data);
            return null;
        }

        // Offer readr. in Windows' "Open with" list, per user. Deliberately NOT a
        // default handler: the user's EPUB/PDF default is never replaced.
        public static void RegisterOpenWith(string exe)
        {
            try
            {
                // %1 is quoted so a path with spaces arrives as one argument.
                string cmd = "\"" + exe + "\" \"%1\"";
                var types = new[] {
                    new[] { ".epub", "readr.EPUB", "EPUB Book", "application/epub+zip" },
                    new[] { ".pdf", "readr.PDF", "PDF Document", "application/pdf" }
                };
                foreach (var ty in types)
                {
                    using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ty[1]))
                    {
                        k.SetValue("", ty[2]);
                        using (var ic = k.CreateSubKey("DefaultIcon")) ic.SetValue("", "\"" + exe + "\",0");
                        using (var c = k.CreateSubKey(@"shell\open\command")) c.SetValue("", cmd);
                        using (var s = k.CreateSubKey(@"shell\open")) s.SetValue("FriendlyAppName", "readr.");
                    }
                    // "Open with" only. No UserChoice is written.
                    using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                               @"Software\Classes\" + ty[0] + @"\OpenWithProgids"))
                        k.SetValue(ty[1], new byte[0], Microsoft.Win32.RegistryValueKind.None);
                }
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                           @"Software\Classes\Applications\readr.exe"))
                {
                    k.SetValue("FriendlyAppName", "readr.");
                    using (var c = k.CreateSubKey(@"shell\open\command")) c.SetValue("", cmd);
                    // Limits the Applications entry to EPUB and PDF.
                    using (var s = k.CreateSubKey("SupportedTypes"))
                    { s.SetValue(".epub", ""); s.SetValue(".pdf", ""); }
                }
                // Old keys are removed only after the new ones are written.
                RemoveLegacyRegistration();
                SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); // SHCNE_ASSOCCHANGED
            }
            catch { /* non-fatal */ }
        }

        // Removes the leftovers of the earlier "Books" registration.
        private static void RemoveLegacyRegistration()
        {
            try
            {
                // false: a key that is already gone raises no error.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Books.EPUB", false);
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Books.PDF", false);
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Applications\Books.exe", false);
                string[][] types = { new[] { ".epub", "Books.EPUB" }, new[] { ".pdf", "Books.PDF" } };
                foreach (var ty in types)
                {
                    using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                               @"Software\Classes\" + ty[0] + @"\OpenWithProgids", true))
                    {
                        // Only the old ProgID value is deleted; other programs' entries under
                        // OpenWithProgids stay.
                        if (k != null && k.GetValue(ty[1]) != null) k.DeleteValue(ty[1], false);
                    }
                }
            }
            catch { /* non-fatal */ }
        }

        [System.Runtime.InteropServices.DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);
    }

    // A linked EPUB needs its ZIP central directory on every chapter hit. Caching the
    // opened archive turns those into one seek+read. The archive is opened with shared
    // access so other programs can still write or delete the file. Idle handles close
    // after a minute so the original file is not held.
    internal static class ZipCache
    {
        private class Item
        {
            public System.IO.Compression.ZipArchive zip;
            public DateTime mtime;
            public DateTime used;
            public Dictionary<string, System.IO.Compression.ZipArchiveEntry> entriesAnyCase;
        }

        private static readonly Dictionary<string, Item> items = new Dictionary<string, Item>();
        private static readonly object gate = new object();
        private static Timer sweeper;

        public static byte[] Read(string id, string path, string entryName, out bool notFound)
        {
            notFound = false;
            lock (gate)
            {
                // The sweeper starts on the first read and runs every 30 s, so an idle archive
                // closes between 60 and 90 s after its last read.
                if (sweeper == null) sweeper = new Timer(delegate { Sweep(); }, null, 30000, 30000);
                // A vanished file drops any cached handle and sets notFound, so callers can tell a
                // missing original from a missing entry.
                if (!File.Exists(path)) { CloseLocked(id); notFound = true; return null; }
                DateTime mtime = File.GetLastWriteTimeUtc(path);
                Item it;
                // Reopen when the last-write time differs from the cached one, so a file edited or
                // replaced in place is read through a fresh archive rather than the entries of the
                // old one.
                if (!items.TryGetValue(id, out it) || it.mtime != mtime)
                {
                    CloseLocked(id);
                    var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                            FileShare.Read | FileShare.Write | FileShare.Delete);
                    // A file that is not a readable ZIP throws here; its handle is closed before the
                    // error goes on, as nothing else holds it.
                    try
                    {
                        it = new Item { zip = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Read),
                                        mtime = mtime,
                                        entriesAnyCase = new Dictionary<string, System.IO.Compression.ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase) };
                        foreach (var e in it.zip.Entries)
                            if (!it.entriesAnyCase.ContainsKey(e.FullName)) it.entriesAnyCase[e.FullName] = e;
                    }
                    catch { fs.Dispose(); throw; }
                    items[id] = it;
                }
                it.used = DateTime.UtcNow;
                // An exact name match comes first; the case-insensitive map is only consulted when
                // it fails.
                System.IO.Compression.ZipArchiveEntry ent = it.zip.GetEntry(entryName);
                if (ent == null) it.entriesAnyCase.TryGetValue(entryName, out ent); // weird-case tolerance
                if (ent == null) return null;
                using (Stream st = ent.Open())
                using (var ms = new MemoryStream((int)Math.Min(ent.Length, int.MaxValue)))
                {
                    st.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        public static void Close(string id)
        {
            lock (gate) CloseLocked(id);
        }

        private static void CloseLocked(string id)
        {
            Item it;
            if (items.TryGetValue(id, out it))
            {
                // Dispose errors are swallowed so the item always leaves the cache.
                try { it.zip.Dispose(); } catch { }
                items.Remove(id);
            }
        }

        private static void Sweep()
        {
            lock (gate)
            {
                var stale = new List<string>();
                foreach (var kv in items)
                    if ((DateTime.UtcNow - kv.Value.used).TotalSeconds > 60) stale.Add(kv.Key);
                foreach (string s in stale) CloseLocked(s);
            }
        }
    }
}
