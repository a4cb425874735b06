/*
 * Runs Updater end to end against an in-process update server backed by a temporary releases
 * folder. Each test puts packages in releases/TestApp, runs one check through a fresh Updater
 * whose executable sits under the app folder, and asserts on the result, the UpdateInfo given to
 * the callback, a thrown error or the written script.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AutoUpdate_Net472.Core;
using Xunit;

namespace AutoUpdate_Net472.Tests
{
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own GUID folder with
        /// empty releases and app folders.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string _serverUrl;
        private readonly HttpListener _server;

        public UpdaterTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "releases", "TestApp"));
            Directory.CreateDirectory(Path.Combine(_root, "app"));
            // Port 0 lets the OS pick a free loopback port; the probe is stopped so the HTTP
            // listener can claim it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _serverUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _server = UpdateServer.Program.Start(Path.Combine(_root, "releases"), _serverUrl);
        }

        public void Dispose()
        {
            _server.Close();
            Directory.Delete(_root, true);
        }

        private string Release(string fileName, string content)
        {
            var path = Path.Combine(_root, "releases", "TestApp", fileName);
            File.WriteAllText(path, content);
            return path;
        }

        private async Task<bool> CheckAndUpdateAsync(string appName, string currentVersion, Func<UpdateInfo, bool> confirmationCallback)
        {
            using (var updater = new Updater(_serverUrl, appName, currentVersion, Path.Combine(_root, "app", "TestApp.exe")))
            {
                return await updater.CheckAndUpdateAsync(confirmationCallback);
            }
        }

        [Fact]
        public async Task Check_AsksOnlyWhenNewerVersionExists()
        {
            Release("1.1.0.zip", "new package");
            Release("1.1.0.txt", "notes");
            UpdateInfo asked = null;

            // The installed version equals the only package's version, so false is expected, and
            // the callback throws if it is ever invoked.
            Assert.False(await CheckAndUpdateAsync("TestApp", "1.1.0", info => throw new Exception()));
            Assert.False(await CheckAndUpdateAsync("TestApp", "1.0.0", info => { asked = info; return false; }));
            Assert.Equal("1.1.0", asked.version);
            Assert.Equal("notes", asked.releaseNotes);
            // Expected lowercase hex SHA-256 that the server computes over the package file's
            // bytes.
            Assert.Equal("3c98512128be7913714607df6a5f95a8e7056ce3960c573394bfd0f08de2a0eb", asked.checksum);
            // This app has no releases folder, so the server answers with success left false.
            Assert.False(await CheckAndUpdateAsync("NoSuchApp", "1.0.0", info => true));
        }

        [Fact]
        public async Task Update_IsNotMadeFromPackageThatIsNotZip()
        {
            Release("1.1.0.msi", "installer");

            // The .msi package gives isZipFile false, and false is expected even though the
            // callback agrees.
            Assert.False(await CheckAndUpdateAsync("TestApp", "1.0.0", info => true));
        }

        [Fact]
        public async Task Update_FailsWhenDownloadDoesNotMatchChecksum()
        {
            var package = Release("1.1.0.zip", "new package");

            var error = await Assert.ThrowsAsync<Exception>(() =>
                CheckAndUpdateAsync("TestApp", "1.0.0", info => { File.WriteAllText(package, "changed"); return true; }));
            Assert.Equal("다운로드된 파일의 무결성 검사에 실패했습니다.", error.Message);
        }

        [Fact]
        public async Task Update_WritesScriptThatAppliesDownloadedPackage()
        {
            var package = Release("1.1.0.zip", "new package");
            // No callback is given; a Win32Exception is tolerated, since the assertions below only
            // read the script left in the temp folder.
            try
            {
                Assert.True(await CheckAndUpdateAsync("TestApp", "1.0.0", null));
            }
            catch (Win32Exception)
            {
            }

            var script = File.ReadAllText(Path.Combine(Path.GetTempPath(), "update_script.bat"));
            Assert.Contains("TestApp 을(를)", script);
            Assert.Contains($"-DestinationPath '{Path.Combine(_root, "app")}'", script);
            Assert.Contains($"start \"\" \"{Path.Combine(_root, "app", "TestApp.exe")}\"", script);
            // The script's Expand-Archive source must hold exactly the served package bytes.
            var zipPath = Regex.Match(script, "Expand-Archive -Path '(.+?)'").Groups[1].Value;
            Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(zipPath));
        }
    }
}
