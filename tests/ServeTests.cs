/*
 * Starts the program as a server through Host on a per-test data folder and exercises it over
 * HTTP. The fixture holds a small PDF and an EPUB with a container entry and one chapter whose
 * name contains a space. Tests link books, fetch PDF bytes and EPUB entries, watch status while
 * the original moves away and back, forget links, restart the host over the same data folder, and
 * rewrite an EPUB in place. Dispose stops whichever host is current.
 */
using System;
using System.IO;
using Xunit;

namespace BooksHost.Tests
{
    // Each test starts the program as the README does and speaks to it over HTTP.
    public class ServeTests : IDisposable
    {
        private readonly string dir = Host.NewDir();
        private readonly string data;
        private readonly string pdf;
        private readonly string epub;
        /// <summary>
        /// Not readonly because the restart test replaces it; Dispose then stops the replacement.
        /// </summary>
        private Host host;

        public ServeTests()
        {
            data = Path.Combine(dir, "data");
            pdf = Path.Combine(dir, "a.pdf");
            // Raw bytes, so the served body must match the file byte for byte with no text
            // conversion.
            File.WriteAllBytes(pdf, new byte[] { 0x25, 0x50, 0x44, 0x46, 0x00, 0xFF, 0x0A });
            // The space in the entry name forces requests to send it escaped as %20.
            epub = Host.Epub(Path.Combine(dir, "b.epub"), "META-INF/container.xml", "<container/>",
                             "OEBPS/Ch 1.xhtml", "<html>one</html>");
            // No file arguments: the host only serves, and books are linked through requests.
            host = new Host(data);
        }

        public void Dispose()
        {
            host.Dispose();
        }

        [Fact]
        public void LinksAndReadsAPdfAndAnswers400ForARefusedFile()
        {
            string id = host.Link(pdf);
            Reply r = host.Call("GET", "books/" + id + "/book.pdf");
            Assert.Equal(200, r.Status);
            Assert.Equal("application/pdf", r.Type);
            Assert.Equal(File.ReadAllBytes(pdf), r.Body);
            string txt = Path.Combine(dir, "notes.txt");
            File.WriteAllText(txt, "notes");
            // Linking over HTTP takes the path as the body and answers 400 with the same refusal
            // text the command line prints.
            r = host.Call("POST", "links", txt);
            Assert.Equal(400, r.Status);
            Assert.Equal("readr. opens EPUB and PDF files.", r.Text);
        }

        [Fact]
        public void ReadsEpubEntriesByEscapedAndOtherCaseNames()
        {
            string id = host.Link(epub);
            // Both spellings must reach the same entry, so names are unescaped and matched without
            // regard to case.
            foreach (string name in new[] { "OEBPS/Ch%201.xhtml", "oebps/ch%201.xhtml" })
            {
                Reply r = host.Call("GET", "books/" + id + "/content/" + name);
                Assert.Equal(200, r.Status);
                Assert.Equal("application/xhtml+xml", r.Type);
                Assert.Equal("<html>one</html>", r.Text);
            }
        }

        [Fact]
        public void StatusTellsWhenTheOriginalIsMissingAndWhenItIsBack()
        {
            string id = host.Link(epub);
            Assert.Contains("\"exists\":true", host.Call("GET", "links").Text);
            // Status is checked on each request: moving the file away flips exists to false and
            // content requests answer 404, and moving it back restores both without relinking.
            File.Move(epub, epub + ".away");
            Assert.Contains("\"exists\":false", host.Call("GET", "links").Text);
            Reply r = host.Call("GET", "books/" + id + "/content/OEBPS/Ch%201.xhtml");
            Assert.Equal(404, r.Status);
            Assert.Contains("missing", r.Text);
            File.Move(epub + ".away", epub);
            Assert.Contains("\"exists\":true", host.Call("GET", "links").Text);
            Assert.Equal(200, host.Call("GET", "books/" + id + "/content/OEBPS/Ch%201.xhtml").Status);
        }

        [Fact]
        public void LooksUpAndForgetsALink()
        {
            string id = host.Link(epub);
            Reply r = host.Call("GET", "links/" + id);
            Assert.Equal(200, r.Status);
            Assert.Equal("application/json", r.Type);
            Assert.Equal("{\"path\":\"" + epub + "\"}", r.Text);
            // Forgetting removes only the link; the book file itself stays on disk.
            Assert.Equal(200, host.Call("DELETE", "links/" + id).Status);
            Assert.DoesNotContain(id, host.Call("GET", "links").Text);
            Assert.True(File.Exists(epub));
            // A second delete and a lookup of a forgotten id both answer 404.
            Assert.Equal(404, host.Call("DELETE", "links/" + id).Status);
            Assert.Equal(404, host.Call("GET", "links/" + id).Status);
        }

        [Fact]
        public void ServesTheLinksAgainAfterARestart()
        {
            string id = host.Link(pdf);
            // The new host over the same data folder must reload the saved links and serve the PDF
            // under the same id.
            host.Dispose();
            host = new Host(data);
            Assert.Contains(id, host.Call("GET", "links").Text);
            Assert.Equal(File.ReadAllBytes(pdf), host.Call("GET", "books/" + id + "/book.pdf").Body);
        }

        [Fact]
        public void ServesTheNewContentAfterTheEpubIsRewrittenInPlace()
        {
            string id = host.Link(epub);
            string entry = "books/" + id + "/content/OEBPS/Ch%201.xhtml";
            Assert.Equal("<html>one</html>", host.Call("GET", entry).Text);
            // Rewrites the same path with a different chapter body.
            Host.Epub(epub, "META-INF/container.xml", "<container/>", "OEBPS/Ch 1.xhtml", "<html>two, rewritten</html>");
            // The cache tells a changed file by its last-write time.
            File.SetLastWriteTimeUtc(epub, DateTime.UtcNow.AddMinutes(1));
            // The changed last-write time must make the server read the rewritten archive rather
            // than answer from cache.
            Assert.Equal("<html>two, rewritten</html>", host.Call("GET", entry).Text);
        }

        [Fact]
        public void UnknownNamesAndIdsAreNotFound()
        {
            string pdfId = host.Link(pdf);
            string epubId = host.Link(epub);
            // An absent entry, a PDF name other than book.pdf, and an unknown id each answer 404.
            Assert.Equal(404, host.Call("GET", "books/" + epubId + "/content/OEBPS/none.xhtml").Status);
            Assert.Equal(404, host.Call("GET", "books/" + pdfId + "/other.pdf").Status);
            Assert.Equal(404, host.Call("GET", "books/unknown/book.pdf").Status);
        }
    }
}
