using System.IO;
using System.Threading.Tasks;

namespace RemedyGate.Services
{
    /// <summary>
    /// Orion Connect CRC32 算法实现
    /// 使用多项式 0xEDB88320
    /// </summary>
    public static class OrionCrc32
    {
        /// <summary>
        /// Reflected lookup table, one entry per byte value, built once in the static constructor.
        /// </summary>
        private static readonly uint[] Table;
        private const uint Polynomial = 0xEDB88320;

        static OrionCrc32()
        {
            Table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                // Each entry is the byte shifted through eight rounds of the reflected polynomial.
                uint crc = i;
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 1) == 1)
                    {
                        crc = (crc >> 1) ^ Polynomial;
                    }
                    else
                    {
                        crc >>= 1;
                    }
                }
                Table[i] = crc;
            }
        }

        /// <summary>
        /// 计算字节数据的 CRC32 值
        /// </summary>
        public static uint Compute(byte[] data)
        {
            // Standard initial value; with the final XOR, an empty array yields 0.
            uint crc = 0xFFFFFFFF;
            // 遍历所有字节
            foreach (byte b in data)
            {
                // TableIndex = (CRC XOR 当前字节) AND 0xFF
                byte tableIndex = (byte)((crc ^ b) & 0xFF);
                // 查表更新 CRC: CRC_new = (CRC >> 8) XOR Table[TableIndex]
                crc = (crc >> 8) ^ Table[tableIndex];
            }

            // 最终处理
            return crc ^ 0xFFFFFFFF;
        }

        /// <summary>
        /// 计算字节数据的 CRC32 值 (返回 8 位大写 HEX 字符串)
        /// </summary>
        public static string ComputeString(byte[] data)
        {
            // "X8" gives upper-case, zero-padded output, e.g. 0x1A2B gives "00001A2B".
            return Compute(data).ToString("X8");
        }

        /// <summary>
        /// 计算文件的 CRC32 值
        /// </summary>
        public static async Task<string> ComputeFileAsync(string filePath)
        {
            // The whole file is buffered in memory before hashing, so memory use grows with file
            // size.
            using (var stream = File.OpenRead(filePath))
            using (var ms = new MemoryStream())
            {
                await stream.CopyToAsync(ms);
                return ComputeString(ms.ToArray());
            }
        }
    }
}
