using System;

namespace RemedyGate.Models
{
    /// <summary>
    /// A game server: its name, its client folder and where its update list lies
    /// </summary>
    public class ServerInfo
    {
        public string Name { get; set; }

        public string FolderName { get; set; }

        public string UpdateUrl { get; set; }

        /// <summary>
        /// Address of the server's UpdateInfo.xml: an absolute UpdateUrl as it is, else joined to baseUpdateUrl
        /// </summary>
        public string GetFullUpdateUrl(string baseUpdateUrl)
        {
            string url = UpdateUrl ?? "";
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = $"{baseUpdateUrl?.TrimEnd('/')}/{url.TrimStart('/')}";
            }

            if (!url.EndsWith("UpdateInfo.xml", StringComparison.OrdinalIgnoreCase))
                url = url.TrimEnd('/') + "/UpdateInfo.xml";

            return url;
        }

        /// <summary>
        /// The client folder, relative to the application's folder
        /// </summary>
        public string GetFullFolderName()
        {
            return string.IsNullOrEmpty(FolderName) ? Name : FolderName;
        }
    }
}
