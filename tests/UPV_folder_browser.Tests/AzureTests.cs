/*
 * Starts an Azurite blob emulator for each test instance, fills a new container with model blobs,
 * and checks the page the site builds from that container. The constructor starts the process and
 * waits for its port. The test points a Site at the emulator through its Azure settings, and
 * Dispose kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Xunit;

namespace UPV_folder_browser.Tests
{
    // Azure Storage is Azurite from npm, started on 127.0.0.1:10000 as UseDevelopmentStorage=true expects
    public class AzureTests : IDisposable
    {
        private readonly Process _azurite;

        public AzureTests()
        {
            var data = Site.NewFolder();
            // The storage location is a fresh folder under the shared test temp folder, so no
            // blobs carry over from one instance to the next.
            _azurite = Process.Start(new ProcessStartInfo(Path.Combine(Site.Repository, "node_modules", ".bin", "azurite-blob"),
                "--blobHost 127.0.0.1 --blobPort 10000 --silent --location " + data) { UseShellExecute = false });
            // Polls the blob port up to 100 times, 200 ms apart (about 20 seconds), and stops at
            // the first connection that opens; if none opens, the loop simply ends.
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", 10000).Close();
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public void Dispose()
        {
            _azurite.Kill();
        }

        [Fact]
        public void ListsModelsOfBlobContainer()
        {
            // A random container name keeps each test's blobs apart from every other container.
            var container = CloudStorageAccount.Parse("UseDevelopmentStorage=true").CreateCloudBlobClient().GetContainerReference("models" + Guid.NewGuid().ToString("N"));
            container.Create();
            // Plant's two data blobs hold 1,048,576 and 524,288 bytes, which together make the 1.5
            // MB the page must show.
            container.GetBlockBlobReference("Plant/data/projectInfo.bytes").UploadFromByteArray(new byte[1024 * 1024], 0, 1024 * 1024);
            container.GetBlockBlobReference("Plant/data/geometry/part.bytes").UploadFromByteArray(new byte[1024 * 1024 / 2], 0, 1024 * 1024 / 2);
            container.GetBlockBlobReference("Area/Nested/data/projectInfo.bytes").UploadText("x");
            // empty blobs enough for a second listing segment, flat or not
            for (var i = 0; i < 5000; i++)
            {
                container.GetBlockBlobReference("empty" + i).UploadText("");
            }
            var site = new Site("AzureConnectString", "UseDevelopmentStorage=true", "AzureContainer", container.Name);
            // This local model folder must not show up, because the final assertion expects no
            // "Local" on the page when Azure settings are given.
            site.Touch("Local/data/ProjectInfo.bytes");

            var page = site.Get(acceptLanguage: "en-GB");

            var url = "http://127.0.0.1:10000/devstoreaccount1/" + container.Name;
            Assert.Contains("</i>devstoreaccount1</td>", page);
            Assert.Contains("</i>" + container.Name + "</td>", page);
            Assert.Contains("</i>Area</td>", page);
            Assert.Contains("href=\"upvapi://" + url + "/Plant\">Plant</a>", page);
            Assert.Contains(">1.5 MB<", page);
            // The blobs are written during the test, so their date is today; en-GB formats it day
            // first with slashes.
            Assert.Contains(DateTime.UtcNow.ToString("dd/MM/yyyy"), page);
            Assert.Contains("href=\"upvapi://" + url + "/Area/Nested?CMD!CacheModel=true\"", page);
            Assert.DoesNotContain("Local", page);
        }
    }
}
