/*
 * Checks the page parts that come from the web folder rather than from models: the helpdesk block,
 * the logo choice, the viewer download link, the platform blocks and the user line. Each test
 * makes a fresh Site and may call Get again after it changes files. Every Get starts a new host,
 * so that host reads the changed folder.
 */
using System.IO;
using Xunit;

namespace UPV_folder_browser.Tests
{
    public class PageTests
    {
        [Fact]
        public void ShowsHelpdeskWithoutInvalidEmails()
        {
            var site = new Site();
            // Without includes/helpdesk.xml, the helpdesk div is rendered empty.
            Assert.Contains("<div id=\"helpdesk\"></div>", site.Get());

            // Touch returns the full path, so the XML text overwrites the one-byte file it has
            // just created.
            File.WriteAllText(site.Touch("includes/helpdesk.xml"),
                "<Helpdesk><Available>Mon-Fri\n8-17</Available><Telephone Id=\"Support\">+49 1</Telephone><Telephone>+49 2</Telephone>" +
                "<Email>not an address</Email><Email Id=\"Desk\">desk@example.com</Email><Email>help@example.com</Email></Helpdesk>");

            // The expected output turns the newline into <br>, labels each entry by its Id or else
            // by its element name, and leaves out the Email whose text is no address.
            Assert.Contains("<div id=\"helpdesk\"><h3>HELPDESK</h3>Mon-Fri<br>8-17<br><br>Support: +49 1<br>Telephone: +49 2<br>" +
                "<br>Desk: <a href=\"mailto:desk@example.com\">desk@example.com</a><br>Email: <a href=\"mailto:help@example.com\">help@example.com</a></div>", site.Get());
        }

        [Fact]
        public void ShowsCustomerLogoOverDefault()
        {
            var site = new Site();
            // The default logo is the only file in the folder at first.
            site.Touch("includes/Logo/Logo-AlveLia.png");
            Assert.Contains("<img src=\"includes/Logo/Logo-AlveLia.png\"", site.Get());

            site.Touch("includes/Logo/Customer.png");
            site.Touch("includes/Logo/Other.jpg");
            // Once another PNG and a JPG are added, the page must pick Customer.png over the
            // default.
            Assert.Contains("<img src=\"includes/Logo/Customer.png\"", site.Get());
        }

        [Fact]
        public void LinksViewerDownloadWithVersion()
        {
            var site = new Site();
            var viewer = Path.Combine(site.Folder, "tools", "UniversalPlantViewer.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(viewer));
            // Newtonsoft.Json's assembly is used as the viewer file because it carries a file
            // version; its 13.0.3 prefix is what the link text must show.
            File.Copy(typeof(Newtonsoft.Json.JsonConvert).Assembly.Location, viewer);

            Assert.Contains("<a href=\"tools/UniversalPlantViewer.exe\">Download Universal Plant Viewer 13.0.3.", site.Get());
        }

        [Fact]
        public void ShowsBlocksForPlatform()
        {
            var site = new Site();

            // Each user agent must show exactly one of the viewer, apple and android blocks and
            // hide the others.
            var pc = site.Get("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
            Assert.Contains("id=\"viewer\" style=\"display: block\"", pc);
            Assert.Contains("id=\"apple\" style=\"display: none\"", pc);
            Assert.Contains("id=\"android\" style=\"display: none\"", pc);

            var ipad = site.Get("Mozilla/5.0 (iPad; CPU OS 17_0 like Mac OS X)");
            Assert.Contains("id=\"viewer\" style=\"display: none\"", ipad);
            Assert.Contains("id=\"apple\" style=\"display: block\"", ipad);
            Assert.Contains("id=\"android\" style=\"display: none\"", ipad);

            var android = site.Get("Mozilla/5.0 (Linux; Android 14)");
            Assert.Contains("id=\"viewer\" style=\"display: none\"", android);
            Assert.Contains("id=\"android\" style=\"display: block\"", android);

            // Without a User-Agent header, no block is hidden.
            var none = site.Get();
            Assert.DoesNotContain("display: none", none);
        }

        [Fact]
        public void ShowsNoUserForAnonymousVisitor()
        {
            Assert.Contains("<p id=\"user\"></p>", new Site().Get());
        }
    }
}
