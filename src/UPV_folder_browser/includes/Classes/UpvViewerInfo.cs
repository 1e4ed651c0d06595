/*
 * Wraps a found viewer executable with its path, a download link and a version. The link strips
 * basePath and one leading backslash and turns backslashes into slashes, e.g.
 * "C:\site\tools\v.exe" under "C:\site" gives "tools/v.exe".
 */
using System.Diagnostics;

namespace UPV_folder_browser.includes.Classes
{
    public class UpvViewerInfo
    {
        public UpvViewerInfo(string filePath, string basePath)
        {
            FilePath = filePath;
            DownloadLink = FilePath.Replace(basePath, "");
            if (DownloadLink.StartsWith(@"\"))
            {
                DownloadLink = DownloadLink.Substring(1);
            }
            DownloadLink = DownloadLink.Replace(@"\", "/");
            var viewerExecutable = FileVersionInfo.GetVersionInfo(FilePath);
            // Built from the file's major, minor and build parts plus the product private part.
            Version = new System.Version(viewerExecutable.FileMajorPart, viewerExecutable.FileMinorPart, viewerExecutable.FileBuildPart, viewerExecutable.ProductPrivatePart);
        }

        public string DownloadLink { get; set; }
        public string FilePath { get; set; }
        public System.Version Version { get; set; }
    }
}
