// Stand-in for the UPV web streaming server, which can't be had here: it answers the model list request
// that the folder browser's WebStreamingURL points at with the models that it finds in a folder.
// It streams no model.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace WebStreamingServer
{
    public static class Program
    {
        // WebStreamingServer.exe <port> <model folder> <base URL of the model paths>
        public static void Main(string[] args)
        {
            var prefix = Start(int.Parse(args[0]), args[1], args[2]);
            Console.WriteLine("Web streaming stand-in on " + prefix + ", models from " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static string Start(int port, string folder, string baseUrl)
        {
            var prefix = "http://127.0.0.1:" + port + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            var root = new DirectoryInfo(folder);
            baseUrl = baseUrl.TrimEnd('/');
            new Thread(() =>
            {
                while (true)
                {
                    Answer(listener.GetContext(), root, baseUrl);
                }
            }) { IsBackground = true }.Start();
            return prefix;
        }

        // every folder holding a data/ folder is a model
        private static void Answer(HttpListenerContext context, DirectoryInfo root, string baseUrl)
        {
            var models = root.GetDirectories("*", SearchOption.AllDirectories)
                .Where(dir => Directory.Exists(Path.Combine(dir.FullName, "data")))
                .Select(dir =>
                {
                    var data = new DirectoryInfo(Path.Combine(dir.FullName, "data"));
                    var projectInfo = new FileInfo(Path.Combine(data.FullName, "ProjectInfo.bytes"));
                    var path = dir.FullName.Substring(root.FullName.TrimEnd(Path.DirectorySeparatorChar).Length).Replace(Path.DirectorySeparatorChar, '/');
                    return new
                    {
                        model = new
                        {
                            name = dir.Name,
                            path = baseUrl + path,
                            size = data.GetFiles("*", SearchOption.AllDirectories).Sum(file => file.Length),
                            lastModificationTimeUtc = projectInfo.Exists ? projectInfo.LastWriteTimeUtc : (DateTime?)null
                        }
                    };
                });

            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { models }));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
