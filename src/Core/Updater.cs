/*
 * Asks an update server whether a newer build exists, then downloads a zip package and checks its
 * SHA-256 against the server's checksum. It writes and launches a batch script that replaces the
 * application folder's contents and restarts the program. CheckAndUpdateAsync drives the whole
 * sequence: check, confirm, download, verify, execute. One WebClient is shared by the check and
 * the download.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Diagnostics;

namespace AutoUpdate_Net472.Core
{
    public class Updater : IDisposable
    {
        private readonly string _serverUrl;
        private readonly string _appName;
        private readonly string _currentVersion;
        private readonly string _applicationPath;
        private readonly string _applicationDirectory;
        private readonly WebClient _webClient;

        public Updater(string serverUrl, string appName, string currentVersion, string applicationPath)
        {
            _serverUrl = serverUrl.TrimEnd('/');
            _appName = appName;
            _currentVersion = currentVersion;
            _applicationPath = applicationPath;
            // The batch script empties this folder and extracts the package into it.
            _applicationDirectory = Path.GetDirectoryName(_applicationPath);
            _webClient = new WebClient
            {
                Encoding = System.Text.Encoding.UTF8
            };
        }

        /// <summary>
        /// Returns false when the server reports failure, no update is needed, or the callback
        /// declines. A null callback updates without asking. Network, JSON and checksum exceptions
        /// reach the caller.
        /// </summary>
        public async Task<bool> CheckAndUpdateAsync(Func<UpdateInfo, bool> confirmationCallback)
        {
            try
            {
                var url = $"{_serverUrl}/api/{_appName}/check-update";
                var body = JsonConvert.SerializeObject(new { currentVersion = _currentVersion });

                _webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                var responseStr = await _webClient.UploadStringTaskAsync(new Uri(url), body);
                var response = JsonConvert.DeserializeObject<UpdateCheckResponse>(responseStr);

                // A null response covers an empty or "null" body.
                if (response == null || !response.success || !response.needsUpdate)
                {
                    return false;
                }

                if (confirmationCallback != null && !confirmationCallback(response.updateInfo))
                {
                    return false;
                }

                return await PerformUpdateAsync(response.updateInfo);
            }
            catch
            {
                throw;
            }
        }

        private async Task<bool> PerformUpdateAsync(UpdateInfo updateInfo)
        {
            // Only zip packages are handled; for anything else nothing is downloaded.
            if (!updateInfo.isZipFile)
            {
                return false; 
            }

            // A GUID in "N" format (32 hex digits) gives each run its own folder, which the script
            // later removes.
            var tempPath = Path.Combine(Path.GetTempPath(), "AppUpdate_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempPath);
            
            // Path.GetFileName keeps only the last segment of the server-supplied name, so the
            // file lands inside tempPath.
            var downloadPath = Path.Combine(tempPath, Path.GetFileName(updateInfo.fileName));
            var downloadUrl = $"{_serverUrl}/api/{_appName}/download/{Uri.EscapeDataString(updateInfo.fileName)}";

            await _webClient.DownloadFileTaskAsync(new Uri(downloadUrl), downloadPath);

            // Verification happens before the script is written, so a mismatched download is never
            // extracted.
            if (!VerifyChecksum(downloadPath, updateInfo.checksum))
            {
                throw new Exception("다운로드된 파일의 무결성 검사에 실패했습니다.");
            }

            // Returns once the script starts. The script waits about three seconds (ping -n 4)
            // before deleting files, so the caller is expected to exit the application by then.
            ExecuteUpdate(downloadPath);
            return true;
        }

        private void ExecuteUpdate(string zipFilePath)
        {
            // A fixed name in the temp root, overwritten on every run.
            var scriptPath = Path.Combine(Path.GetTempPath(), "update_script.bat");
            
            // Files whose names contain either DLL name or ".set" survive (findstr /v /i matches
            // substrings case-insensitively), and every subfolder is removed. Single quotes are
            // doubled for PowerShell literal strings, and chcp 65001 makes cmd read the UTF-8
            // Korean text.
            var scriptContent = $@"
@echo off
chcp 65001 > nul
echo.
echo ===================================
echo   {_appName} 을(를) 업데이트합니다.
echo   잠시 후 프로그램이 재시작됩니다...
echo ===================================
echo.

REM 현재 프로그램이 완전히 종료될 때까지 3초간 대기
ping 127.0.0.1 -n 4 > nul

REM 현재 폴더의 모든 파일과 폴더를 삭제 (업데이트 DLL, 설정 파일 등은 제외)
echo 기존 파일 정리 중...
for /f ""delims="" %%i in ('dir /b /a-d ""{_applicationDirectory}\"" ^| findstr /v /i /c:""AutoUpdate_Net472.dll"" /c:""Newtonsoft.Json.dll"" /c:"".set""') do (
    del ""{_applicationDirectory}\%%i""
)
for /f ""delims="" %%i in ('dir /b /ad ""{_applicationDirectory}\""') do (
    rd /s /q ""{_applicationDirectory}\%%i""
)

REM 다운로드한 새 버전을 현재 폴더에 압축 해제
echo 새 파일 적용 중...
powershell -command ""Expand-Archive -Path '{zipFilePath.Replace("'", "''")}' -DestinationPath '{_applicationDirectory.Replace("'", "''")}' -Force""

REM 임시 다운로드 파일 정리
rd /s /q ""{Path.GetDirectoryName(zipFilePath)}"" 2>nul

echo.
echo 업데이트 완료! 프로그램을 다시 시작합니다.
start """" ""{_applicationPath}""

REM 배치 파일 스스로 삭제
(goto) 2>nul & del ""%~f0""
";
            // Written without a BOM, because BOM bytes before "@echo off" would break cmd's first
            // line.
            File.WriteAllText(scriptPath, scriptContent, new System.Text.UTF8Encoding(false));

            var processStartInfo = new ProcessStartInfo
            {
                FileName = scriptPath,
                UseShellExecute = true
            };

            // UseShellExecute lets Windows run the .bat through its file association in a separate
            // console.
            Process.Start(processStartInfo);
        }

        private bool VerifyChecksum(string filePath, string expectedChecksum)
        {
            using (var sha256 = SHA256.Create())
            {
                using (var stream = File.OpenRead(filePath))
                {
                    // Produces 64 lowercase hex characters. The comparison ignores case anyway, so
                    // an uppercase server value still matches, while a null checksum fails.
                    var hash = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    return hash.Equals(expectedChecksum, StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        public void Dispose()
        {
            _webClient?.Dispose();
        }
    }
}
