/*
 * Data contracts for the update-check JSON; the server's response is deserialized into these, so
 * property names must match the JSON keys.
 */
namespace AutoUpdate_Net472.Core
{
    public class UpdateInfo
    {
        public string version { get; set; }

        public string fileName { get; set; }

        public string checksum { get; set; }

        public string releaseNotes { get; set; }

        public bool isZipFile { get; set; }
    }

    public class UpdateCheckResponse
    {
        public bool success { get; set; }

        public bool needsUpdate { get; set; }

        public string latestVersion { get; set; }

        /// <summary>
        /// Read only when needsUpdate is true, and handed to the confirmation callback.
        /// </summary>
        public UpdateInfo updateInfo { get; set; }
    }
}
