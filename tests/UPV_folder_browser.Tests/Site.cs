/*
 * Builds a private copy of the web folder for each test: default.aspx, the test output's DLLs in
 * bin, and a Web.config with chosen appSettings values replaced. It then serves GET requests to
 * that copy in process. Touch adds files between requests. Get creates a new ASP.NET application
 * host over the folder on every call. Host runs inside that host, sends a worker request through
 * HttpRuntime, and returns what the page wrote.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;

namespace UPV_folder_browser.Tests
{
    // A copy of the web folder with its own appSettings, served in process by Mono's ASP.NET.
    public class Site
    {
        public readonly string Folder = NewFolder();

        /// <summary>
        /// Walks up from the test binaries to the first folder that holds package.json.
        /// </summary>
        public static readonly string Repository = FindRepository(AppDomain.CurrentDomain.BaseDirectory);

        private static string FindRepository(string folder)
        {
            // Trimming the trailing slash keeps GetDirectoryName from returning the same folder
            // again.
            return File.Exists(Path.Combine(folder, "package.json")) ? folder : FindRepository(Path.GetDirectoryName(folder.TrimEnd('/')));
        }

        private static readonly string Temp = Path.Combine(Path.GetTempPath(), "upv-folder-browser-tests");

        static Site()
        {
            // each run starts with an empty temp folder
            if (Directory.Exists(Temp)) Directory.Delete(Temp, true);
        }

        public static string NewFolder()
        {
            // This returns only a path; whoever first writes there creates the folder.
            return Path.Combine(Temp, Guid.NewGuid().ToString("N"));
        }

        public Site(params string[] settings)
        {
            var web = Path.Combine(Repository, "src", "UPV_folder_browser");
            Directory.CreateDirectory(Path.Combine(Folder, "bin"));
            File.Copy(Path.Combine(web, "default.aspx"), Path.Combine(Folder, "default.aspx"));
            // The application host loads the Host type from the site's bin folder, so every DLL of
            // the test output is copied there.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                File.Copy(file, Path.Combine(Folder, "bin", Path.GetFileName(file)));
            }
            var config = XDocument.Load(Path.Combine(web, "Web.config"));
            // Settings come as key, value pairs. Each key must match exactly one add element of
            // the source Web.config, or Single throws.
            for (var i = 0; i < settings.Length; i += 2)
            {
                config.Descendants("add").Single(a => (string)a.Attribute("key") == settings[i]).SetAttributeValue("value", settings[i + 1]);
            }
            config.Save(Path.Combine(Folder, "Web.config"));
        }

        public string Touch(string path, int bytes = 1)
        {
            var file = Path.Combine(Folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The file holds the given number of zero bytes, which is enough for the size and date
            // checks.
            File.WriteAllBytes(file, new byte[bytes]);
            return file;
        }

        // GET / (with this query) as a browser with these headers asks for it
        public string Get(string userAgent = null, string acceptLanguage = null, string query = null)
        {
            // A new host per call makes each Get read the current files and Web.config.
            var host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", Folder);
            return host.Get(userAgent, acceptLanguage, query);
        }

        /// <summary>
        /// Deriving from MarshalByRefObject lets the test call Get across into the host's
        /// application domain.
        /// </summary>
        public class Host : MarshalByRefObject
        {
            public string Get(string userAgent, string acceptLanguage, string query)
            {
                var page = new StringWriter();
                HttpRuntime.ProcessRequest(new Request(page, userAgent, acceptLanguage, query));
                return page.ToString();
            }
        }

        private class Request : SimpleWorkerRequest
        {
            private readonly string _userAgent;
            private readonly string _acceptLanguage;

            public Request(TextWriter output, string userAgent, string acceptLanguage, string query) : base("default.aspx", query, output)
            {
                _userAgent = userAgent;
                _acceptLanguage = acceptLanguage;
            }

            public override string GetKnownRequestHeader(int index)
            {
                // Only these two headers come from the test; all other known headers are left to
                // SimpleWorkerRequest.
                if (index == HeaderUserAgent) return _userAgent;
                if (index == HeaderAcceptLanguage) return _acceptLanguage;
                return base.GetKnownRequestHeader(index);
            }
        }
    }
}
