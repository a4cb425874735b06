// 업데이트 서버의 대역(stand-in): 릴리스 폴더의 <앱>/<버전>.<확장자>(패키지)와 <버전>.txt(릴리스 노트)로 답합니다.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AutoUpdate_Net472.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UpdateServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(args[0], args.Length > 1 ? args[1] : "http://127.0.0.1:5000/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string releasesFolder, string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    try
                    {
                        var body = Answer(releasesFolder, context.Request);
                        context.Response.StatusCode = body == null ? 404 : 200;
                        context.Response.Close(body ?? new byte[0], false);
                    }
                    catch
                    {
                        context.Response.StatusCode = 500;
                        context.Response.Close();
                    }
                }
            });
            return listener;
        }

        private static byte[] Answer(string releasesFolder, HttpListenerRequest request)
        {
            var segments = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            var appFolder = segments.Length > 2 && segments[0] == "api" ? Path.Combine(releasesFolder, segments[1]) : null;
            var packages = Directory.Exists(appFolder)
                ? Directory.GetFiles(appFolder).Where(f => !f.EndsWith(".txt") && VersionOf(f) != null).ToArray()
                : new string[0];

            if (request.HttpMethod == "GET" && segments.Length == 4 && segments[2] == "download")
            {
                return packages.Where(p => Path.GetFileName(p) == segments[3]).Select(File.ReadAllBytes).FirstOrDefault();
            }
            if (request.HttpMethod != "POST" || segments.Length != 3 || segments[2] != "check-update")
            {
                return null;
            }

            var currentVersion = (string)JObject.Parse(new StreamReader(request.InputStream).ReadToEnd())["currentVersion"];
            var response = new UpdateCheckResponse();
            if (packages.Length > 0 && Version.TryParse(currentVersion, out var current))
            {
                var latest = packages.OrderByDescending(VersionOf).First();
                var notesPath = Path.ChangeExtension(latest, ".txt");
                response.success = true;
                response.needsUpdate = VersionOf(latest) > current;
                response.latestVersion = Path.GetFileNameWithoutExtension(latest);
                response.updateInfo = new UpdateInfo
                {
                    version = response.latestVersion,
                    fileName = Path.GetFileName(latest),
                    checksum = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(latest))).Replace("-", "").ToLowerInvariant(),
                    releaseNotes = File.Exists(notesPath) ? File.ReadAllText(notesPath) : "",
                    isZipFile = Path.GetExtension(latest) == ".zip"
                };
            }
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(response));
        }

        private static Version VersionOf(string packagePath)
        {
            Version.TryParse(Path.GetFileNameWithoutExtension(packagePath), out var version);
            return version;
        }
    }
}
