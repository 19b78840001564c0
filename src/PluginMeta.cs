/*
 * Plain data record for one plugin: local and server versions, download file details, status and
 * update flags, and the lists of root files and subfolders it occupies.
 */
using System.Collections.Generic;

namespace WelveNor
{
    public class PluginMeta
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string LocalVersion { get; set; }
        public string ServerVersion { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public string DownloadUrl { get; set; }
        public string Status { get; set; }
        public bool HasUpdate { get; set; }

        public bool IsInstalled { get; set; }

        public List<string> RootFiles { get; set; }
        public List<string> SubFolders { get; set; }

        /// <summary>
        /// Both lists start empty rather than null, so callers can add or enumerate without a null
        /// check.
        /// </summary>
        public PluginMeta()
        {
            this.RootFiles = new List<string>();
            this.SubFolders = new List<string>();
        }
    }
}
