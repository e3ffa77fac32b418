/*
 * Runs Links in-process against a fresh data folder. The tests cover linking PDF and EPUB paths,
 * refusing other files with a fixed message, returning the same id when a path is given again in
 * another case, loading a links file that holds JSON null, and writing the open command under the
 * current user's registry classes. The constructor sets READR_DATA before any test reads
 * Program.DataDir or Program.LibDir.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace BooksHost.Tests
{
    public class LinkTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder from
        /// Host.NewDir and starts with no links file.
        /// </summary>
        private readonly string dir = Host.NewDir();

        public LinkTests()
        {
            // Links keeps one map per process; these tests run in-process on a new data folder.
            Environment.SetEnvironmentVariable("READR_DATA", Path.Combine(dir, "data"));
            Directory.CreateDirectory(Program.LibDir);
        }

        /// <summary>
        /// Where saved links are expected to land; tests check both its content and whether it
        /// exists.
        /// </summary>
        private string LinksFile
        {
            get { return Path.Combine(Program.DataDir, "links.json"); }
        }

        [Fact]
        public void MainLinksItsArgumentsAndPrintsWhyAFileIsRefused()
        {
            string pdf = Path.Combine(dir, "a.pdf");
            File.WriteAllText(pdf, "%PDF-1.4");
            string epub = Host.Epub(Path.Combine(dir, "b.epub"), "META-INF/container.xml", "<container/>");
            string txt = Path.Combine(dir, "notes.txt");
            File.WriteAllText(txt, "notes");
            // Host runs the program with the data folder and three paths, then collects one output
            // line per argument in argument order; the text file gets the refusal message instead
            // of link JSON.
            using (var h = new Host(Program.DataDir, pdf, epub, txt))
            {
                Assert.Equal(3, h.Output.Count);
                Assert.Contains("\"kind\":\"pdf\"", h.Output[0]);
                Assert.Contains("\"kind\":\"epub\"", h.Output[1]);
                Assert.Equal("readr. opens EPUB and PDF files.", h.Output[2]);
            }
            // Read after the host is disposed, so it shows what was written to disk; only the two
            // accepted paths are checked.
            string saved = File.ReadAllText(LinksFile);
            Assert.Contains(pdf, saved);
            Assert.Contains(epub, saved);
        }

        [Fact]
        public void RelinkingInOtherCaseGivesTheSameIdAndWritesNothing()
        {
            string pdf = Path.Combine(dir, "book.pdf");
            File.WriteAllText(pdf, "%PDF-1.4");
            string first = Links.Link(pdf);
            byte[] saved = File.ReadAllBytes(LinksFile);
            // Same file named in upper case must map to the existing id; the reply may differ only
            // in the existing flag.
            string again = Links.Link(Path.Combine(dir, "BOOK.PDF"));
            Assert.Equal(first.Replace("\"existing\":false", "\"existing\":true"), again);
            // Byte-equal contents show the second link left the file untouched.
            Assert.Equal(saved, File.ReadAllBytes(LinksFile));
        }

        [Fact]
        public void RefusedFilesAreNotRecorded()
        {
            string txt = Path.Combine(dir, "notes.txt");
            File.WriteAllText(txt, "notes");
            string notZip = Path.Combine(dir, "fake.epub");
            File.WriteAllText(notZip, "not a zip");
            string noContainer = Host.Epub(Path.Combine(dir, "bare.epub"), "OEBPS/a.xhtml", "<html/>");
            // A text file is refused by its type, a file named .epub that is not a zip fails with
            // some exception whose type is not fixed here, and a zip without a container entry is
            // refused as an invalid EPUB.
            Assert.Equal("readr. opens EPUB and PDF files.", Assert.Throws<IOException>(() => Links.Link(txt)).Message);
            Assert.ThrowsAny<Exception>(() => Links.Link(notZip));
            Assert.Equal("This file isn't a valid EPUB.", Assert.Throws<IOException>(() => Links.Link(noContainer)).Message);
            // No refused path may be recorded, so the links file is never created and the status
            // lists none of this folder's files.
            Assert.False(File.Exists(LinksFile));
            Assert.DoesNotContain(dir, Links.StatusJson());
        }

        [Fact]
        public void LinksFileHoldingNullLoadsAsNoLinks()
        {
            // The JSON literal null must load as an empty map rather than fail.
            File.WriteAllText(LinksFile, "null");
            Links.Load();
            Assert.Equal("{}", Links.StatusJson());
        }

        [Fact]
        public void RegistrationWritesTheQuotedOpenCommand()
        {
            string exe = typeof(Links).Assembly.Location;
            Links.RegisterOpenWith(exe);
            // Both the executable and %1 are quoted, so paths containing spaces reach the program
            // as single arguments; this writes a real key under the current user.
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\readr.EPUB\shell\open\command"))
                Assert.Equal("\"" + exe + "\" \"%1\"", k.GetValue(""));
        }
    }
}
