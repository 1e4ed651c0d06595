/*
 * Independent static helpers that build pieces of the page: a signed-in user block looked up
 * through the WinNT directory provider, the logo URL, the viewer executable wrapped in
 * UpvViewerInfo, and HTML indentation. Failures in the user lookup and the viewer search are
 * swallowed, giving an empty string or null instead.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace UPV_folder_browser.includes.Classes
{
    public class Helpers
    {
        public static string GetUserName(IPrincipal user)
        {
            string usrname = "";
            try
            {
                if (user != null && user.Identity.IsAuthenticated)
                {
                    if (!user.Identity.Name.Contains(@"\"))
                    {
                        return string.Empty;
                    }
                    string[] domuser = user.Identity.Name.Split('\\');
                    string ADPath = "WinNT://" + domuser[0] + "/" + domuser[1];
                    DirectoryEntry adobj = new DirectoryEntry(ADPath);
                    // If FullName has no value, ToString throws and the catch leaves the result
                    // empty.
                    string fullname = adobj.Properties["FullName"].Value.ToString();
                    usrname = "Currently logged in user:<br/>" + fullname + "<br/>" + "(" + user.Identity.Name + ")" + "<br/>";
                }
            }
            catch (Exception e)
            {
                //ignore exception, may happen when running on unix
            }
            return usrname;
        }

        public static string GetLogo(string path)
        {
            // The default logo is returned when the folder is missing or holds no other image.
            // Otherwise the first other file in the combined list wins, with .png files listed
            // before .jpg.
            string logoInclude = "Logo-AlveLia.png";
            string logoPath = Path.Combine(path, "includes", "Logo");
            if (Directory.Exists(logoPath))
            {
                List<string> fileentries = Directory.GetFiles(logoPath, "*.png").ToList();
                fileentries.AddRange(Directory.GetFiles(logoPath, "*.jpg"));

                if (fileentries.Any())
                {
                    foreach (string fileName in fileentries)
                    {
                        string fileString = Path.GetFileName(fileName);
                        if (fileString != "Logo-AlveLia.png")
                        {
                            logoInclude = fileString;
                            break;
                        }
                    }
                }
            }
            // Always a site-relative URL with forward slashes, whatever the server path separator
            // is.
            return "includes/Logo/" + logoInclude;
        }

        public static UpvViewerInfo GetViewerLink(string basePath)
        {
            UpvViewerInfo resultLink = null;
            try
            {
                // Searches the top folder first, preferring the spaced name over the unspaced one;
                // subfolders are searched only if neither name is found there. The wildcards on
                // both sides also match names with extra text around them.
                string[] files = Directory.GetFiles(basePath, "*Universal Plant Viewer.exe*", SearchOption.TopDirectoryOnly);
                string[] files2 = Directory.GetFiles(basePath, "*UniversalPlantViewer.exe*", SearchOption.TopDirectoryOnly);
                if (files.Length > 0)
                {
                    resultLink = new UpvViewerInfo(files.First(), basePath);
                }
                else if (files2.Length > 0)
                {
                    resultLink = new UpvViewerInfo(files2.First(), basePath);
                }
                else
                {
                    files = Directory.GetFiles(basePath, "*Universal Plant Viewer.exe*", SearchOption.AllDirectories);
                    files2 = Directory.GetFiles(basePath, "*UniversalPlantViewer.exe*", SearchOption.AllDirectories);
                    if (files.Length > 0)
                    {
                        resultLink = new UpvViewerInfo(files.First(), basePath);
                    }
                    else if (files2.Length > 0)
                    {
                        resultLink = new UpvViewerInfo(files2.First(), basePath);
                    }
                }
            }
            catch (Exception e)
            {
                //ignore exception, most likely due to access rights
            }

            // Null when no executable matches or when the search throws.
            return resultLink;
        }

        /// <summary>
        /// Each level adds four non-breaking spaces: level 2 gives eight, and zero or negative
        /// gives an empty string.
        /// </summary>
        public static string GetIndentFromLevel(int level)
        {
            var indent = string.Empty;
            for (var i = 0; i < level; i++)
            {
                indent += "&nbsp;&nbsp;&nbsp;&nbsp;";
            }

            return indent;
        }
    }
}
