using System.Collections.Generic;

namespace RemedyGate.Models
{
    /// <summary>
    /// An update list, read from UpdateInfo.xml
    /// </summary>
    public class UpdateInfo
    {
        public string Version { get; set; }

        public List<UpdateFileMeta> Files { get; set; }
    }
}
