namespace RemedyGate.Models
{
    /// <summary>
    /// One file of an update list: its path in the client folder, its CRC32 and the archive that holds it
    /// </summary>
    public class UpdateFileMeta
    {
        public string Name { get; set; }

        public string Hash { get; set; }

        public string ArchiveFileName { get; set; }
    }
}
