/*
 * Checks OrionCrc32 against the standard CRC-32 check value for the ASCII digits 1 to 9 and the
 * all-zero result for empty input. It also checks that hashing a file gives the same eight-digit
 * hex string as hashing its bytes.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using RemedyGate.Services;
using Xunit;

namespace RemedyGate.Tests
{
    public class Crc32Tests
    {
        [Fact]
        public async Task ComputesTheStandardCrc32OfBytesAndFiles()
        {
            Assert.Equal("CBF43926", OrionCrc32.ComputeString(Encoding.ASCII.GetBytes("123456789")));
            Assert.Equal("00000000", OrionCrc32.ComputeString(new byte[0]));

            string path = Path.GetTempFileName();
            try
            {
                byte[] content = Encoding.UTF8.GetBytes("map0: a small map file\n");
                File.WriteAllBytes(path, content);
                Assert.Equal(OrionCrc32.ComputeString(content), await OrionCrc32.ComputeFileAsync(path));
            }
            finally
            {
                // The temp file is removed even when an assertion fails.
                File.Delete(path);
            }
        }
    }
}
