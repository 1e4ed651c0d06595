/*
 * Builds an HTML listing of UPV models gathered from up to three sources and exposes helper values
 * for the page markup. Page_Load must run first, because it stores the page folder path, the base
 * URL and the browser languages that later calls read. Process reads app settings and collects web
 * streaming models from a JSON endpoint. It collects other models either from an Azure blob
 * container or from a parallel, impersonated walk of the local folder tree. CreateTable then fills
 * ModelsTable and flags streaming models that match a listed model by display name.
 * CreateStreamingOnlyTable lists only the unflagged ones, so it has to run after CreateTable.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Newtonsoft.Json;
using UPV_folder_browser.includes.Classes;

namespace UPV_folder_browser
{
    public class Default : Page
    {
        private string _baseUrl;

        /// <summary>
        /// Raw HTML prepended to folder rows and to models that contain other models; it is added
        /// unencoded, unlike the display names next to it.
        /// </summary>
        private const string FolderFontIcon = "<i class='fas fa-angle-right'>&nbsp;</i>";

        /// <summary>
        /// Physical path of the page's folder. It is the root of the local model scan and the base
        /// for the includes files.
        /// </summary>
        private string _serverBaseFileLocation;

        /// <summary>
        /// The browser's language list from the request; only the first entry is used, to pick a
        /// date format.
        /// </summary>
        private string[] UserLanguages;

        protected HtmlForm form1;

        protected Panel UpvArea;

        /// <summary>
        /// Receives the rows for local or blob models, one row per entry, in path order.
        /// </summary>
        protected Table ModelsTable;

        /// <summary>
        /// Shown only when at least one streaming model did not match a listed model.
        /// </summary>
        protected Panel StreamingArea;

        protected Table StreamingTable;
        
        /// <summary>
        /// Runs before Process and the markup helpers, which depend on the fields set here.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            _serverBaseFileLocation = HttpContext.Current.Server.MapPath(".");
            _baseUrl = Request.Url.GetLeftPart(UriPartial.Path);
            // Keeps everything up to and including the last slash. LastIndexOf('/') + 1 keeps the
            // slash, so relative paths can be appended directly.
            _baseUrl = _baseUrl.Substring(0, _baseUrl.LastIndexOf('/') + 1);

            UserLanguages = Request.UserLanguages;
        }

        /// <summary>
        /// Does its work through side effects on the page tables and the area visibility, and
        /// returns an empty string.
        /// </summary>
        public string Process()
        {
            
            var sw = new Stopwatch();
            sw.Start();

            // A source is used when its setting is present and non-empty; no further validation
            // happens here.
            var useAzure = !string.IsNullOrEmpty(ConfigurationManager.AppSettings["AzureConnectString"]);
            var useWebStreaming = !string.IsNullOrEmpty(ConfigurationManager.AppSettings["WebStreamingURL"]);
            var upvAuthConfig = ConfigurationManager.AppSettings["UpvAuthConfig"];
            var upvCommands = ConfigurationManager.AppSettings["UpvCommands"];

            var webStreamingIsPreferred = false;
            // Only the exact lowercase string "true" turns this on; "True" or "1" leave it off.
            if (ConfigurationManager.AppSettings["WebStreamingIsPreferred"] == "true")
            {
                webStreamingIsPreferred = true;
            }

            List<UpvDirectoryInfo> webUpvs = new List<UpvDirectoryInfo>();
            // Filled either from the blob container or from the local scan, never from both.
            List<UpvDirectoryInfo> upvs = new List<UpvDirectoryInfo>();  //build this list if not using azure blobstore



            if (useWebStreaming)
            {
                var webStreamingURL = ConfigurationManager.AppSettings["WebStreamingURL"];
                // Streaming models stay in their own list so that CreateUpvRow can match them to
                // listed models by display name.
                webUpvs.AddRange(GetWebStreamingUpvs(webStreamingURL, upvAuthConfig, upvCommands));
            }

            if (useAzure)
            {
                var azureConnectString = ConfigurationManager.AppSettings["AzureConnectString"];
                var azureContainer = ConfigurationManager.AppSettings["AzureContainer"];

                // Blocks the request thread until every page of the blob listing has been read;
                // the result replaces the empty list.
                var tasks = GetAzureBlobUpvs(azureConnectString, azureContainer, upvAuthConfig, upvCommands);
                tasks.Wait();
                upvs = tasks.Result;
            }
            else
            {
                
                // The local scan starts at the page's own folder; its subfolders are the top
                // level.
                var serverDirectory = new DirectoryInfo(_serverBaseFileLocation);
                
                //get top level folders and operate in parallel:

                Parallel.ForEach(serverDirectory.GetDirectories(), dir =>
                {
                   try
                   {
                       var context = ImpersonateMe();
                       var localUpvs = GetLocalUpvs(dir, null, upvAuthConfig, upvCommands);
                       // Several threads append at once and List<T> is not thread-safe, so
                       // additions are serialized.
                       lock (upvs)
                       {
                           upvs.AddRange(localUpvs); 
                       }
                       ClearImperonateStatus(context);
                   }
                   catch (Exception)
                   {
                        // cannot read directory, will be skipped
                    }
                    
                });

            }

            // Must come before CreateStreamingOnlyTable, because building these rows sets
            // WasMapped on the matched streaming entries.
            CreateTable(upvs, webUpvs, webStreamingIsPreferred);
            // When no other models were found but streaming models exist, only the streaming area
            // is left visible.
            if (upvs.Count == 0 && webUpvs.Count > 0)
            {
                UpvArea.Visible = false;
            }
            CreateStreamingOnlyTable(webUpvs);

            sw.Stop();
            return string.Empty;
        }

        /// <summary>
        /// Treats every blob named projectInfo.bytes as the marker of a model. For each marker it
        /// sums the sizes of all blobs under its folder prefix and reads the marker's own
        /// last-modified time. If the connection string does not parse, it returns an empty list.
        /// </summary>
        private static async Task<List<UpvDirectoryInfo>> GetAzureBlobUpvs(string connectionString, string containerName, string authFile, string upvCommands)
        {
            var ret = new List<UpvDirectoryInfo>();

            if (CloudStorageAccount.TryParse(connectionString, out var storageAccount))
            {
                

                // The first request has no token. The loop ends when the service returns no
                // continuation token, which means the last segment has been read.
                BlobContinuationToken continuationToken = null;
                do
                {
                    //read blob content
                    var blobClient = storageAccount.CreateCloudBlobClient();
                    var blobContainer = blobClient.GetContainerReference(containerName);

                    var useFlatBlobListing = true;
                    // A flat listing returns every blob in the container, at any depth, as
                    // individual items, so the markers can be found in a single pass.
                    var resultSegment = await blobContainer.ListBlobsSegmentedAsync(null, useFlatBlobListing,
                        BlobListingDetails.None, null, continuationToken, null, null).ConfigureAwait(false);
                    continuationToken = resultSegment.ContinuationToken;


                    // Matches on the last URI segment, so a marker is found at any folder depth.
                    foreach (var projFile in resultSegment.Results.Where(b => b.Uri.Segments.Last().Equals("projectInfo.bytes")))
                    {
                        var projDir = projFile.Parent;

                        long size = 0;
                        DateTime lastModified = DateTime.MinValue;
                        // A second, synchronous listing under the marker's folder prefix sums the
                        // size of everything in that folder.
                        foreach (var toSum in blobContainer.ListBlobs(projDir.Prefix, useFlatBlobListing))
                        {
                            // An item that is not a CloudBlockBlob becomes null after the cast,
                            // and the resulting exception skips only that item. A marker with no
                            // LastModified value is handled the same way.
                            try
                            {
                                var blockBlob = toSum as CloudBlockBlob;
                                size += blockBlob.Properties.Length;
                                if (toSum.Uri.Segments.Last().Equals("projectInfo.bytes"))
                                {
                                    lastModified = blockBlob.Properties.LastModified.Value.DateTime;
                                }
                            }
                            catch (Exception)
                            {
                                // broken model, skip
                            }
                        }

                        // Two trims remove the file name and then its folder, so the model URL is
                        // the marker's grandparent. For example,
                        // .../container/Proj/data/projectInfo.bytes becomes .../container/Proj.
                        var url = projFile.Uri.ToString();
                        url = url.Substring(0, url.LastIndexOf('/'));
                        url = url.Substring(0, url.LastIndexOf('/'));
                        // For the path /container/Proj/data/projectInfo.bytes, the split gives 5
                        // parts, minus 4 is level 1. The container then becomes the level-0 folder
                        // created by GenerateMissingRows.
                        var level = projFile.Uri.PathAndQuery.Split('/').Length - 4;  //turn url into level
                        var upv = new UpvDirectoryInfo(new Uri(url), size, lastModified, authFile, level, upvCommands);
                        lock (ret)
                        {
                            ret.Add(upv);
                        }
                    }
                } while (continuationToken != null);

            }

            return ret;
        }

        /// <summary>
        /// Sends one synchronous GET to the streaming endpoint and turns each model in the JSON
        /// reply into an entry. The entry's level comes from the number of separators in its path.
        /// </summary>
        public List<UpvDirectoryInfo> GetWebStreamingUpvs(string webStreamingURL, string authFile, string upvCommands)
        {
            var ret = new List<UpvDirectoryInfo>();
            // Sets a process-wide ServicePointManager option, so it also applies to other outgoing
            // connections in the application domain.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = WebRequest.Create(webStreamingURL) as HttpWebRequest;

            // The cast yields null for non-HTTP schemes, and the method then returns null instead
            // of a list.
            if (request == null)
            {
                return null;
            }

            request.ContentType = "application/json";
            request.UserAgent = "Nothing";
            var upv_api_base_url = webStreamingURL.Substring(0, webStreamingURL.LastIndexOf("/")) + "/connect?modelPath=";
            // Network or HTTP errors from GetResponse are not caught here and propagate to
            // Process.
            using (Stream stream = request.GetResponse().GetResponseStream())
            {
                    using (StreamReader sr = new StreamReader(stream))
                    {

                        var models = JsonConvert.DeserializeObject<WebStreamingModels>(sr.ReadToEnd());
                        foreach (var model in models.models)
                        {
                            // Each model path must be an absolute URI, or the Uri constructor
                            // throws.
                            var uri = new Uri(model.model.path);
                            var displayName = model.model.path.Replace(uri.GetLeftPart(UriPartial.Authority), "");
                            if (displayName.StartsWith("/"))
                            {
                                displayName = displayName.Substring(1);
                            }
                            if (displayName.StartsWith("\\"))
                            {
                                displayName = displayName.Substring(1);
                            }

                            var level = 0;

                            // Forward slashes win when present. a/b/m gives level 2, and a\b gives
                            // level 1 when there is no forward slash.
                            if (displayName.Contains("/"))
                            {
                                level = displayName.Split('/').Length - 1;
                            }
                            else
                            {
                                level = displayName.Split('\\').Length - 1;
                            }

                            // A missing timestamp becomes DateTime.MinValue, which the streaming
                            // row treats as "show no date".
                            DateTime modificationTimeUtc = DateTime.MinValue;
                            if (model.model.lastModificationTimeUtc.HasValue)
                            {
                                modificationTimeUtc = model.model.lastModificationTimeUtc.Value;
                            }


                            var upv = new UpvDirectoryInfo(uri, model.model.size, modificationTimeUtc, authFile, level, upv_api_base_url, upvCommands);
                            ret.Add(upv);
                        }
                    }
            }
            return ret;
        }


        /// <summary>
        /// Recursively collects models under dir. parentFolders carries the chain of ancestor
        /// folder names, and is null at the top level. Each subfolder is processed in parallel with
        /// its own impersonation. Any subfolder that fails is silently left out along with its
        /// descendants.
        /// </summary>
        public List<UpvDirectoryInfo> GetLocalUpvs(DirectoryInfo dir, List<string> parentFolders, string authFile,
            string upvCommands)
        {
            var ret = new List<UpvDirectoryInfo>();
            var isUpv = UpvDirectoryInfo.HasUpvChildren(dir);

            // A folder that is itself a model is added, and its subfolders are still scanned, so
            // nested models are found too.
            if (UpvDirectoryInfo.FolderContainsUpv(dir.FullName))
            {
                //get current folder size
                var currentLevelUpv = new UpvDirectoryInfo(dir, parentFolders, _baseUrl, authFile, upvCommands);
                ret.Add(currentLevelUpv);
            }

            try
            {
                var subdirs = dir.GetDirectories();
                if (subdirs.Length > 0)
                {
                    // Builds a fresh list per call so each depth has its own ancestor chain.
                    // Parallel children only read this shared list.
                    var parents = new List<string>();
                    if (parentFolders != null && parentFolders.Count > 0)
                    {
                        foreach (var parent in parentFolders)
                        {
                            parents.Add(parent);
                        }
                    }

                    parents.Add(dir.Name);
                    // Pool threads do not carry the caller's impersonation, so each child
                    // impersonates again before it reads the disk.
                    Parallel.ForEach(subdirs, subDir =>
                    {
                        try
                        {
                            var context = ImpersonateMe();
                            
                            var upvList = GetLocalUpvs(subDir, parents, authFile, upvCommands);
                            lock (ret)
                            {
                                ret.AddRange(upvList);
                            }
                            ClearImperonateStatus(context);
                        }
                        catch (Exception)
                        {
                            // cannot read sub-directory, will be skipped
                        }
                    });
                }
            }
            catch (Exception)
            {
                // cannot read directory, will be skipped
            }

            return ret;
        }

        /// <summary>
        /// Inserts placeholder folder entries for ancestor levels that have no entry of their own,
        /// so the sorted table shows a full hierarchy. For an entry with path /a/b/m at level 2, it
        /// checks for prefix "a" at level 0 and "a/b" at level 1.
        /// </summary>
        private void GenerateMissingRows(List<UpvDirectoryInfo> upvs)
        {
            var generatedList = new List<UpvDirectoryInfo>();
            foreach (var upv in upvs)
            {
                for (int i = 0; i < upv.Level; i++)
                {
                    //generate a missing level
                    var prefix = string.Empty;

                    var segments = upv.Url.PathAndQuery.Split('/');
                    // segments[0] is the empty text before the leading slash, so the prefix for
                    // level i joins segments 1 through i+1.
                    for (int j = 1; j < i + 2; j++)
                    {
                        if (!string.IsNullOrEmpty(segments[j]))
                        {
                            prefix += segments[j] + "/";
                        }
                    }

                    if (prefix.EndsWith("/"))
                    {
                        prefix = prefix.Substring(0, prefix.Length - 1);
                    }

                    // An entry counts as present only if its level matches and its path is exactly
                    // "/" + prefix.
                    var present = upvs.Where(u => u.Level == i && u.Url.PathAndQuery.Equals("/" + prefix)).Any();

                    // Generated entries are matched by level and by the prefix appearing anywhere
                    // in their absolute URI. This stops the same ancestor from being generated
                    // once for each of its descendants.
                    var alreadyGenerated = generatedList.Where(a => a.Level == i && a.Url.AbsoluteUri.Contains(prefix))
                        .Any();

                    if (!present && !alreadyGenerated)
                    {
                        // Builds the placeholder from scheme, host and prefix only, together with
                        // its level.
                        var generatedDir = new UpvDirectoryInfo(new Uri(upv.Url.Scheme + "://" + upv.Url.Host + "/" + prefix), i);
                        generatedList.Add(generatedDir);
                    }

                }
            }

            // Additions wait until after the loop so the list is not changed while it is being
            // enumerated. Generated entries are not expanded themselves.
            upvs.AddRange(generatedList);

        }
        
        /// <summary>
        /// Builds one table row. A folder gets a single cell spanning five columns. A model gets
        /// five cells: name link, preview image, size in MB, date, and web or download links. Any
        /// exception turns into an empty row, so one broken entry does not stop the table.
        /// </summary>
        private TableRow CreateUpvRow(UpvDirectoryInfo upvInfo, List<UpvDirectoryInfo> allUpvs, List<UpvDirectoryInfo> webUpvs, bool webstreamingIsPreferred)
        {
            try
            {
                var row = new TableRow();
                var indent = Helpers.GetIndentFromLevel(upvInfo.Level);

                // The folder and model checks are independent, and a model's cells are appended to
                // whatever row exists at that point.
                if (upvInfo.isFolder)
                {
                    row = new TableRow
                    {
                        Cells =
                        {
                            new TableCell {Text = indent + FolderFontIcon + HttpUtility.HtmlEncode(upvInfo.DisplayName), ColumnSpan = 5, CssClass = "section-title"}
                        }
                    };

                    row.CssClass += "section-title";
                }

                if (upvInfo.isUPV)
                {
                    var dirLabel = new Label {Text = indent};

                    var cssClass = string.Empty;
                    // A model has children when another model's URL starts with its URL plus a
                    // slash; for example, /a/m has a child /a/m/n.
                    var hasChildren = allUpvs.Where(u => u.Url.AbsoluteUri.StartsWith(upvInfo.Url + "/") && u.isUPV).Any();
                    if (hasChildren)
                    {
                        cssClass = "section-titleWithProject";
                        // A parent model swaps each four-space group for three and adds the folder
                        // icon. A leaf swaps each group for six. This keeps names aligned with and
                        // without the icon.
                        dirLabel.Text = dirLabel.Text.Replace("&nbsp;&nbsp;&nbsp;&nbsp;", "&nbsp;&nbsp;&nbsp;") + FolderFontIcon;
                    }
                    else
                    {
                        cssClass = "project-title";
                        dirLabel.Text = dirLabel.Text.Replace("&nbsp;&nbsp;&nbsp;&nbsp;", "&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;");
                    }

                    var projLink = new HyperLink
                    {
                        Text = HttpUtility.HtmlEncode(upvInfo.DisplayName),
                        NavigateUrl = upvInfo.UpvApiLink,
                        CssClass = cssClass
                    };

                    // Links that do not start with "upvapi" open in a new browser window.
                    if (!upvInfo.UpvApiLink.StartsWith("upvapi"))
                    {
                        projLink.Target = "_blank";
                    }

                    var projNameCell = new TableCell
                    {
                        Controls =
                        {
                            dirLabel,
                            projLink
                        }
                    };

                    var projImagesCell = new TableCell();

                    if (!string.IsNullOrEmpty(upvInfo.ImageLink))
                    {
                        var projImage = new ImageButton
                        {
                            ImageUrl = upvInfo.ImageLink
                        };

                        var imgLink = new HyperLink
                        {
                            NavigateUrl = upvInfo.UpvApiLink,
                            Controls = {projImage}
                        };

                        projImagesCell.Controls.Add(imgLink);
                    }

                    //size
                    var size = upvInfo.Size;
                    // Divides bytes by 1024 twice and rounds to two decimals. For example,
                    // 5,242,880 gives 5 and 1,572,864 gives 1.5; a size of zero is left as 0.
                    if (Math.Abs(size) > 0)
                    {
                        size = Math.Round(size / 1024 / 1024, 2);
                    }
                    
                    //size
                    var sizeCell = new TableCell
                    {
                        Text = size.ToString() + " MB",
                        CssClass = "project-meta"
                    };

                    //lastmodified
                    var lastModified = new TableCell {CssClass = "project-meta"};
                    // The default is the server culture's short date in local time. It is replaced
                    // when the browser's first language names a known culture; that path formats
                    // the date part without converting to local time.
                    lastModified.Text = upvInfo.LastModified.ToLocalTime().ToShortDateString();
                    if (UserLanguages != null)
                    {
                        try
                        {
                            // An empty language list or an entry the CultureInfo constructor
                            // rejects throws, and the default text set above is kept.
                            var userLanguagePreference = UserLanguages[0];
                            var df = new System.Globalization.CultureInfo(userLanguagePreference).DateTimeFormat.ShortDatePattern;
                            lastModified.Text = upvInfo.LastModified.Date.ToString(df);
                        }
                        catch (Exception)
                        {
                            // unknown culture, keep the default date format
                        }
                    }

                    //create other links for download or webstreaming
                    var otherLinks = new TableCell();
                    otherLinks.Style.Add("white-space", "nowrap");
                    if (webUpvs != null)
                    {
                        // Matching is by display name alone. Only the first match is flagged
                        // WasMapped, and flagged entries are left out of the streaming table.
                        var matcheWebUpvs = webUpvs.Where(u => u.DisplayName == upvInfo.DisplayName);
                        if (matcheWebUpvs.Any())
                        {
                            matcheWebUpvs.First().WasMapped = true;
                            HyperLink webview = new HyperLink
                            {
                                Text = "view in web",
                                NavigateUrl = matcheWebUpvs.First().UpvApiLink,
                                CssClass = "project-title",
                                ImageUrl = "includes/img/StreamFromCloud_b.png",
                                BorderWidth = Unit.Pixel(0),
                                ToolTip = "view in web"
                            };
                            webview.Target = "_blank";
                            otherLinks.Controls.Add(webview);
                            var nbsp = new Label();
                            nbsp.Text = "&nbsp;&nbsp;";
                            otherLinks.Controls.Add(nbsp);
                            // With streaming preferred, the main name link also points to the
                            // streaming viewer instead of the model's own link.
                            if (webstreamingIsPreferred)
                            {
                                projLink.NavigateUrl = matcheWebUpvs.First().UpvApiLink;
                            }
                        }

                    }
                    // A download link is added only when the entry provides one.
                    if (!string.IsNullOrEmpty(upvInfo.UpvApiDownloadLink))
                    {
                        HyperLink download = new HyperLink
                        {
                            Text = "download",
                            NavigateUrl = upvInfo.UpvApiDownloadLink,
                            CssClass = "project-title",
                            ImageUrl = "includes/img/download_black.png",
                            BorderWidth = Unit.Pixel(0),
                            ToolTip = "download",
                    };
                        otherLinks.Controls.Add(download);
                    }
                    
                    // The cell order must match the five-column layout that folder rows span.
                    row.Cells.AddRange(new[] {projNameCell, projImagesCell, sizeCell, lastModified, otherLinks});
                    row.CssClass += cssClass;
                    
                }

                return row;
            }
            catch (Exception)
            {
                // skip directory and continue
                return new TableRow();
            }
        }

        /// <summary>
        /// Streaming counterpart of CreateUpvRow with four cells: name, size, date and view link.
        /// It has no image or download cell. Size and date stay blank when they are zero or
        /// DateTime.MinValue. Unlike CreateUpvRow it catches no exceptions, so a failure
        /// propagates.
        /// </summary>
        private TableRow CreateUPVRowStreaming(UpvDirectoryInfo upvInfo, List<UpvDirectoryInfo> allUpvs)
        {
            var row = new TableRow();
            var indent = Helpers.GetIndentFromLevel(upvInfo.Level);

            if (upvInfo.isFolder)
            {
                row = new TableRow
                {
                    Cells =
                        {
                            new TableCell {Text = indent + FolderFontIcon + HttpUtility.HtmlEncode(upvInfo.DisplayName), ColumnSpan = 5, CssClass = "section-title"}
                        }
                };

                row.CssClass += "section-title";
            }

            if (upvInfo.isUPV)
            {
                var dirLabel = new Label { Text = indent };

                var cssClass = string.Empty;
                // allUpvs is the full streaming list, so a mapped model still counts as a parent
                // of an unmapped one.
                var hasChildren = allUpvs.Where(u => u.Url.AbsoluteUri.StartsWith(upvInfo.Url + "/") && u.isUPV).Any();
                if (hasChildren)
                {
                    cssClass = "section-titleWithProject";
                    dirLabel.Text = dirLabel.Text.Replace("&nbsp;&nbsp;&nbsp;&nbsp;", "&nbsp;&nbsp;&nbsp;") + FolderFontIcon;
                }
                else
                {
                    cssClass = "project-title";
                    dirLabel.Text = dirLabel.Text.Replace("&nbsp;&nbsp;&nbsp;&nbsp;", "&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;");
                }

                var projLink = new HyperLink
                {
                    Text = HttpUtility.HtmlEncode(upvInfo.DisplayName),
                    NavigateUrl = upvInfo.UpvApiLink,
                    CssClass = cssClass
                };

                if (!upvInfo.UpvApiLink.StartsWith("upvapi"))
                {
                    projLink.Target = "_blank";
                }

                var projNameCell = new TableCell
                {
                    Controls =
                        {
                            dirLabel,
                            projLink
                        }
                };

                //size
                var size = upvInfo.Size;
                if (Math.Abs(size) > 0)
                {
                    size = Math.Round(size / 1024 / 1024, 2);
                }

                //size
                var sizeCell = new TableCell();
                // The cell stays empty for a zero size, instead of showing "0 MB".
                if (size > 0)
                {
                    sizeCell.Text = size.ToString() + " MB";
                }

                sizeCell.CssClass = "project-meta";

                //lastmodified
                var lastModified = new TableCell { CssClass = "project-meta" };
                if (upvInfo.LastModified != DateTime.MinValue)
                {
                    if (UserLanguages == null)
                    {
                        lastModified.Text = upvInfo.LastModified.ToLocalTime().ToShortDateString();
                    }
                    else
                    {
                        try
                        {
                            var userLanguagePreference = UserLanguages[0];
                            var df = new System.Globalization.CultureInfo(userLanguagePreference).DateTimeFormat.ShortDatePattern;
                            lastModified.Text = upvInfo.LastModified.Date.ToString(df);
                        }
                        catch (Exception)
                        {
                            // unknown culture, keep the default date format
                            lastModified.Text = upvInfo.LastModified.ToLocalTime().ToShortDateString();
                        }
                    }
                }

                //create other links for webstreaming
                var otherLinks = new TableCell();
                
                // Every streaming model row gets this link. No Target is set, so it opens in the
                // same window.
                HyperLink webview = new HyperLink
                {
                    Text = "view in web",
                    NavigateUrl = upvInfo.UpvApiLink,
                    CssClass = "project-title",
                    ImageUrl = "includes/img/StreamFromCloud_b.png",
                    BorderWidth = Unit.Pixel(0),
                    ToolTip = "view in web"
                };
                otherLinks.Controls.Add(webview);


                row.Cells.AddRange(new[] { projNameCell, sizeCell, lastModified, otherLinks });
                row.CssClass += cssClass;

            }

            return row;
        }
        /// <summary>
        /// Completes the hierarchy and builds one row per entry, keyed by URL path. It adds the
        /// rows in sorted key order, so a parent path such as /a sorts before /a/b. If two entries
        /// share a path, Dictionary.Add throws.
        /// </summary>
        private void CreateTable(List<UpvDirectoryInfo> upvs, List<UpvDirectoryInfo> webUpvs, bool webstreamingIsPreferred)
        {
            GenerateMissingRows(upvs);

            var rows = new Dictionary<string, TableRow>();
            foreach (var upv in upvs)
            {
                rows.Add(upv.Url.PathAndQuery, CreateUpvRow(upv, upvs, webUpvs, webstreamingIsPreferred));
            }

            var keys = rows.Keys.ToList();
            keys.Sort();
            foreach (var key in keys)
            {
                if (key == null) continue;
                if (rows[key] == null) continue;
                ModelsTable.Rows.Add(rows[key]);
            }
        }

        /// <summary>
        /// Lists streaming models that no listed model claimed. It works on a copy, so the
        /// placeholders from GenerateMissingRows do not end up in the caller's list. It shows the
        /// area only when at least one row results.
        /// </summary>
        private void CreateStreamingOnlyTable(List<UpvDirectoryInfo> upvs)
        {
            var notMapped = upvs.Where(u => !u.WasMapped).ToList();
            GenerateMissingRows(notMapped);

            var rows = new Dictionary<string, TableRow>();
            foreach (var upv in notMapped)
            {
                rows.Add(upv.Url.PathAndQuery, CreateUPVRowStreaming(upv, upvs));
            }

            if (rows.Count > 0)
            {
                StreamingArea.Visible = true;
            }
            else
            {
                StreamingArea.Visible = false;
            }
            var keys = rows.Keys.ToList();
            keys.Sort();
            foreach (var key in keys)
            {
                if (key == null) continue;
                if (rows[key] == null) continue;
                StreamingTable.Rows.Add(rows[key]);
            }
        }

        /// <summary>
        /// Delegates to Helpers using the page folder.
        /// </summary>
        public string GetLogo()
        {
            return Helpers.GetLogo(_serverBaseFileLocation);
        }

        public string GetUserName()
        {
            return Helpers.GetUserName(Context.User);
        }

        /// <summary>
        /// Returns help desk text only when includes/helpdesk.xml exists, otherwise an empty
        /// string.
        /// </summary>
        public string GetHelpDesk()
        {
            var xml = Path.Combine(_serverBaseFileLocation, "includes", "helpdesk.xml");
            if (File.Exists(xml))
            {
                // Helpdesk holds static state, so the XML is loaded on the first request that
                // finds it and reused by later requests.
                if (!Helpdesk.Initialized)
                {
                    Helpdesk.Initialize(xml);
                }

                return Helpdesk.FormatHelpDeskText();
            }

            return string.Empty;
        }

        /// <summary>
        /// Delegates to Helpers using the page folder to describe the viewer download.
        /// </summary>
        public UpvViewerInfo GetViewerLink()
        {
            return Helpers.GetViewerLink(_serverBaseFileLocation);
        }

        /// <summary>
        /// Undo returns the thread to its previous identity; a null context means nothing was
        /// impersonated.
        /// </summary>
        static void ClearImperonateStatus(WindowsImpersonationContext impersonationContext)
        {
           if (impersonationContext != null)
            {
                impersonationContext.Undo();
            }
        }

        /// <summary>
        /// Impersonates only authenticated users. The identity must be a WindowsIdentity or the
        /// cast throws, and callers treat that as an unreadable folder. Returns null when there is
        /// no user to impersonate.
        /// </summary>
        WindowsImpersonationContext ImpersonateMe()
        {
            WindowsImpersonationContext impersonationContext;
            if (User?.Identity.IsAuthenticated ?? false)
            {
                impersonationContext = ((WindowsIdentity)User.Identity).Impersonate();
            }
            else
            {
                impersonationContext = null;
            };

            return impersonationContext;
            
        }

        /// <summary>
        /// Returns a CSS display value: "none" for iPhone, iPad or Android agents, and "block"
        /// otherwise, including when no agent is sent.
        /// </summary>
        public string IsPc()
        {
            if (Request.UserAgent != null)
            {
                if (Request.UserAgent.ToLower().Contains("iphone") || Request.UserAgent.ToLower().Contains("ipad") || Request.UserAgent.ToLower().Contains("android"))
                {
                    return "none";
                }
            }

            return "block";
        }

        /// <summary>
        /// Returns "block" for iPhone or iPad agents and when no agent is sent, and "none" for all
        /// others.
        /// </summary>
        public string IsApple() {
            if (Request.UserAgent != null)
            {
                if (!Request.UserAgent.ToLower().Contains("iphone") && !Request.UserAgent.ToLower().Contains("ipad"))
                {
                    return "none";
                }
            }
            else return "block";
            return "block";
        }

        /// <summary>
        /// platform is compared against the lowercased user agent, so it only matches when passed
        /// in lowercase. A missing agent yields "block".
        /// </summary>
        public string GetPlatform(string platform) {
            if (Request.UserAgent != null)
            {
                if (!Request.UserAgent.ToLower().Contains(platform))
                {
                    return "none";
                }
            }
            else return "block";
            return "block";
        }
    }

}
