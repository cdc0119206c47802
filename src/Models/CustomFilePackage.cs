namespace RemedyGate.Models
{
    /// <summary>
    /// A package of custom files, with the address of its UpdateInfo.xml
    /// </summary>
    public class CustomFilePackage
    {
        public string Name { get; set; }

        public string UpdateInfoUrl { get; set; }

        public bool IsEnabled { get; set; }
    }
}
