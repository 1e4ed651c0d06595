using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace UPV_folder_browser.Tests
{
    public class WebStreamingTests
    {
        private readonly string _url;

        public WebStreamingTests()
        {
            var models = Site.NewFolder();
            Directory.CreateDirectory(Path.Combine(models, "North", "Unit1", "data"));
            Directory.CreateDirectory(Path.Combine(models, "South", "Unit9", "data"));
            File.WriteAllBytes(Path.Combine(models, "South", "Unit9", "data", "ProjectInfo.bytes"), new byte[2 * 1024 * 1024]);
            // Binding port 0 lets the system pick a free port; the port is then released and
            // handed to the server.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            _url = WebStreamingServer.Program.Start(port, models, "http://streaming.example:9000");
        }

        [Fact]
        public void LinksMatchedModelsToWebViewAndListsTheRest()
        {
            var site = new Site("WebStreamingURL", _url + "api/models");
            site.Touch("North/Unit1/data/ProjectInfo.bytes");

            var page = site.Get(acceptLanguage: "*");

            // Everything before the StreamingArea marker counts as the main area.
            var main = page.Substring(0, page.IndexOf("id=\"StreamingArea\""));
            var streaming = page.Substring(main.Length);
            Assert.Contains("href=\"upvapi://http://127.0.0.1/North/Unit1\">Unit1</a>", main);
            Assert.Contains("href=\"" + _url + "api/connect?modelPath=http://streaming.example:9000/North/Unit1\"", main);
            Assert.DoesNotContain("Unit1", streaming);
            Assert.Contains("</i>South</td>", streaming);
            Assert.Contains("href=\"" + _url + "api/connect?modelPath=http://streaming.example:9000/South/Unit9\" target=\"_blank\">Unit9</a>", streaming);
            // Unit9's only data file is 2 * 1024 * 1024 = 2,097,152 bytes, shown as 2 MB.
            Assert.Contains(">2 MB<", streaming);
        }

        [Fact]
        public void PrefersWebViewAndHidesEmptyMainArea()
        {
            var site = new Site("WebStreamingURL", _url + "api/models", "WebStreamingIsPreferred", "true");
            // With streaming preferred and no local model, the page leaves out the main area.
            Assert.DoesNotContain("id=\"UpvArea\"", site.Get());

            site.Touch("North/Unit1/data/ProjectInfo.bytes");
            // When streaming is preferred, the model name itself links to the web view instead of
            // the upvapi link.
            Assert.Contains("href=\"" + _url + "api/connect?modelPath=http://streaming.example:9000/North/Unit1\">Unit1</a>", site.Get());
        }
    }
}
