/*
 * Builds sites over local folders, where a folder is a model when it holds a data folder, and
 * checks the links, grouping, sizes, dates and order on the rendered page.
 */
using Xunit;

namespace UPV_folder_browser.Tests
{
    public class LocalModelsTests
    {
        [Fact]
        public void ListsNestedModelFolders()
        {
            // The auth file and the extra commands go into Web.config; the expected link joins
            // them into the query, with SetAuthConfig URL-encoded and the ampersand HTML-encoded
            // as &amp;.
            var site = new Site("UpvAuthConfig", "auth.json", "UpvCommands", "&CMD!Hide=true");
            // 3 * 1024 * 1024 / 2 bytes is 1,572,864, which the page must show as 1.5 MB.
            site.Touch("Plants/North/Unit1/data/ProjectInfo.bytes", 3 * 1024 * 1024 / 2);
            site.Touch("Plants/North/Unit1/overview.jpg");
            site.Touch("Refinery/data/ProjectInfo.bytes");

            // de-DE comes first in Accept-Language, so the date check below expects the
            // day.month.year form.
            var page = site.Get(acceptLanguage: "de-DE,en;q=0.5");

            Assert.Contains("</i>Plants</td>", page);
            Assert.Contains("</i>North</td>", page);
            Assert.Contains("href=\"upvapi://http://127.0.0.1/Plants/North/Unit1?CMD!SetAuthConfig=http%3a%2f%2f127.0.0.1!auth.json&amp;CMD!Hide=true\">Unit1</a>", page);
            Assert.Contains("CMD!Hide=true&amp;CMD!CacheModel=true", page);
            Assert.Contains("src=\"Plants/North/Unit1/overview.jpg\"", page);
            Assert.Contains(">1.5 MB<", page);
            Assert.Contains(System.DateTime.UtcNow.ToString("dd.MM.yyyy"), page);
            Assert.Contains(">Refinery</a>", page);
            Assert.DoesNotContain("StreamingArea", page);
        }

        [Fact]
        public void ListsOnlyDataFoldersSortedWithModelsHoldingModels()
        {
            // B is a model that also holds the model Sub, while A holds the model Model and a Docs
            // folder with no data folder.
            var site = new Site();
            site.Touch("B/data/ProjectInfo.bytes");
            site.Touch("B/Sub/data/ProjectInfo.bytes");
            site.Touch("A/Docs/readme.txt");
            site.Touch("A/Model/data/ProjectInfo.bytes");

            var page = site.Get(query: "view=all");

            Assert.Contains("class=\"section-titleWithProject\" href=\"upvapi://http://127.0.0.1/B\">B</a>", page);
            Assert.Contains("class=\"project-title\" href=\"upvapi://http://127.0.0.1/B/Sub\">Sub</a>", page);
            Assert.DoesNotContain("Docs", page);
            // Model sits under A, so the page must place it before B when folders sort by name.
            Assert.True(page.IndexOf(">Model</a>") < page.IndexOf(">B</a>"));
        }
    }
}
