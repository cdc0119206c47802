using RemedyGate.Models;

namespace RemedyGate.Services
{
    /// <summary>
    /// 合并后的更新文件结构，包含来源信息
    /// </summary>
    public class MergedUpdateFile : UpdateFileMeta
    {
        /// <summary>
        /// 文件来源类型：Base、CustomClient 或 CustomPackage
        /// </summary>
        public string SourceType { get; set; } // "Base", "CustomClient" or "CustomPackage"

        /// <summary>
        /// 来源名称（"Base"、自定义客户端名称或包名称）
        /// </summary>
        public string SourceName { get; set; } // "Base"、客户端名或包名
        
        /// <summary>
        /// 原始URL或BaseUrl
        /// </summary>
        public string? OriginalBaseUrl { get; set; } // 原始URL或BaseUrl
        
        /// <summary>
        /// 压缩包路径（用于下载时确定保存位置，特别是ROM包的下载子目录）
        /// </summary>
        public string? ArchivePath { get; set; } // 压缩包路径（用于下载时确定保存位置，特别是ROM包的下载子目录）
        
        /// <summary>
        /// 条目优先级，数值越大优先级越高
        /// </summary>
        public int Priority { get; set; } // 条目优先级，数值越大优先级越高
    }
}
