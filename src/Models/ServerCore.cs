namespace RemedyGate.Models
{
    /// <summary>
    /// The web addresses of a core's base client, custom clients and custom files
    /// </summary>
    public class ServerCore
    {
        public string Name { get; set; }

        public string BaseUpdateUrl { get; set; }

        public string CustomClientsUrl { get; set; }

        public string CustomFilesUrl { get; set; }
    }
}
