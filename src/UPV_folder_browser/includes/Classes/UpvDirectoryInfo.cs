using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;

namespace UPV_folder_browser.includes.Classes
{
    public class UpvDirectoryInfo
    {
        public readonly string UpvApiLink;
        public readonly string DisplayName;
        public readonly string ImageLink;
        public readonly DateTime LastModified;
        public readonly double Size;
        public readonly int Level;

        public readonly string UpvApiDownloadLink;
        public readonly System.Uri Url;
        public readonly string AdditionalCommands;

        public readonly bool isFolder;
        public readonly bool isUPV;

        /// <summary>
        /// No constructor sets this; it starts false and only callers change it.
        /// </summary>
        public bool WasMapped;
        
        /// <summary>
        /// One trailing slash is stripped so GetFileName returns the last segment, e.g.
        /// "/models/plant/" gives "plant". The link fields stay null here.
        /// </summary>
        public UpvDirectoryInfo(Uri url, int level)
        {
            DisplayName = url.LocalPath;
            if (DisplayName.EndsWith("/")) DisplayName = DisplayName.Substring(0, DisplayName.Length-1);
            DisplayName = Path.GetFileName(DisplayName);
            Level = level;
            Url = url;
            isFolder = true;
        }

        /// <summary>
        /// Runs the six-argument constructor first, then overwrites the launch link with prefix +
        /// url, dropping any auth and extra commands, and clears the download link.
        /// </summary>
        public UpvDirectoryInfo(Uri url, long size, DateTime lastModified, string authFile, int level, string linkPrefix, string additionalCommands) : this(url, size, lastModified, authFile, level, additionalCommands)
        {
            UpvApiLink = linkPrefix + url;
            UpvApiDownloadLink = string.Empty;
        }

        public UpvDirectoryInfo(Uri url, long size, DateTime lastModified, string authFile, int level, string additionalCommands)
        {
            AdditionalCommands = additionalCommands;
            isUPV = true;

            Url = url;
            DisplayName = Path.GetFileName(url.LocalPath);
            Size = size;
            UpvApiLink = @"upvapi://" + url;
            if(!string.IsNullOrEmpty(authFile)) UpvApiLink += "?CMD!SetAuthConfig=" + HttpUtility.UrlEncode(url.Scheme + "://" + url.Host)+"!" + HttpUtility.UrlEncode(authFile);
            // Appended verbatim, so the caller's string must carry its own ? or & separator.
            if (!string.IsNullOrEmpty(AdditionalCommands)) UpvApiLink += AdditionalCommands;
            // Uses & when a query already exists and ? otherwise, so the link keeps exactly one ?.
            UpvApiDownloadLink = UpvApiLink.Contains("?") ? UpvApiLink + "&CMD!CacheModel=true" : UpvApiLink + "?CMD!CacheModel=true";
            LastModified = lastModified;
            Level = level;
        }

        /// <summary>
        /// Builds the relative path from the parent segments and the directory name, e.g. ["a","b"]
        /// and "m" give "a/b/m". That path serves as both the launch link base and the image link
        /// base.
        /// </summary>
        public UpvDirectoryInfo(DirectoryInfo currentDir, List<string> parentFolders, string baseUrl, string authFile, string additionalCommands)
        {
            AdditionalCommands = additionalCommands;
            isUPV = true;

            LastModified = DateTime.MinValue;
            DisplayName = string.Empty;
            ImageLink = string.Empty;
            UpvApiLink = string.Empty;
            UpvApiDownloadLink = string.Empty;
            Size = 0;
            Level = 0;
            if(parentFolders != null) Level = parentFolders.Count;
            if (parentFolders != null && parentFolders.Count > 0)
            {
                foreach (string pathSegment in parentFolders)
                {
                    UpvApiLink += pathSegment + "/";
                    ImageLink += pathSegment + "/";
                }
                if (!UpvApiLink.EndsWith("/")) UpvApiLink += "/";
                if (!ImageLink.EndsWith("/")) ImageLink += "/";
                DisplayName = currentDir.Name;
                UpvApiLink += currentDir.Name;
                ImageLink += currentDir.Name;
            }
            else
            {
                DisplayName = currentDir.Name;
                UpvApiLink = currentDir.Name;
                ImageLink = currentDir.Name;
            }
            // baseUrl is concatenated directly, so it must supply the separator before the
            // relative path.
            Url = new Uri(baseUrl + UpvApiLink);
            Level = new Uri(baseUrl + UpvApiLink).Segments.Length - 2; // Padding parent and self
            UpvApiLink = @"upvapi://" + baseUrl + UpvApiLink;
            
            if(!string.IsNullOrEmpty(authFile)) UpvApiLink += "?CMD!SetAuthConfig=" + HttpUtility.UrlEncode(Url.Scheme + "://"+ Url.Host)+"!" + HttpUtility.UrlEncode(authFile);
            if (!string.IsNullOrEmpty(AdditionalCommands)) UpvApiLink += AdditionalCommands;
            UpvApiDownloadLink = UpvApiLink.Contains("?") ? UpvApiLink + "&CMD!CacheModel=true" : UpvApiLink + "?CMD!CacheModel=true";
            // Cleared on the next line when overview.jpg is absent from the directory.
            ImageLink += "/overview.jpg";
            // only display image if present
            if (!File.Exists(Path.Combine(currentDir.FullName, "overview.jpg"))) { ImageLink = string.Empty; }
            try
            {
                // LastModified stays DateTime.MinValue only if this call throws.
                LastModified = File.GetLastWriteTimeUtc(Path.Combine(currentDir.FullName, "data", "ProjectInfo.bytes"));
            }
            catch (Exception e)
            {
                //ignore exception, may happen when running on unix
            }
            try
            {
                // Total bytes of every file under data, recursively; if enumeration throws, Size
                // stays 0.
                Size = Directory
                    .GetFiles(Path.Combine(currentDir.FullName, "data"), "*", SearchOption.AllDirectories)
                    .Sum(t => (new FileInfo(t)).Length);
            }
            catch (Exception e)
            {
                //ignore exception, may happen when running on unix
            }
        }
        
        /// <summary>
        /// True if any direct subdirectory is a model, or if any grandchild is a model or
        /// recursively has model children, so the search depth is not fixed. Errors at any level
        /// are swallowed and count as no model.
        /// </summary>
        public static bool HasUpvChildren(DirectoryInfo dir)
        {
            bool containsUpv = false;
            try
            {
                foreach (DirectoryInfo directory in dir.GetDirectories())
                {
                    if (UpvDirectoryInfo.FolderContainsUpv(directory.FullName))
                    {
                        containsUpv = true;
                    }
                    else
                    {
                        try
                        {
                            //check two levels deep
                            DirectoryInfo[] folders = directory.GetDirectories();
                            foreach (DirectoryInfo dir2 in folders)
                            {
                                // Overwritten on each grandchild, but the break on true keeps a
                                // found result.
                                containsUpv = UpvDirectoryInfo.FolderContainsUpv(dir2.FullName) || UpvDirectoryInfo.HasUpvChildren(dir2);
                                if (containsUpv)
                                {
                                    break;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            //ignore exception, probably security issue
                        }
                    }
                    //stop as soon we know the dir is a UPV
                    if (containsUpv)
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                //ignore exception
            }

            return containsUpv;
        }

        public static bool FolderContainsUpv(string dir)
        {
            // A folder counts as a model when it has a data subdirectory. On the one machine named
            // here it must also have a FOLDERBROWSER directory or a folderbrowser file.
            bool containsUpv = Directory.Exists(Path.Combine(dir, "data"));
            if (containsUpv && Environment.MachineName == "host01.example")
            {
                // only display folders that are explicitly configured to be displayed for this branch
                containsUpv = Directory.Exists(Path.Combine(dir, "FOLDERBROWSER")) || File.Exists(Path.Combine(dir, "folderbrowser"));
            }
            return containsUpv;
        }
    }
}
