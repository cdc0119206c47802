/*
 * Traces GetFullUpdateUrl and GetFullFolderName through an empty, a relative and an absolute
 * UpdateUrl.
 */
using RemedyGate.Models;
using Xunit;

namespace RemedyGate.Tests
{
    public class ServerInfoTests
    {
        [Fact]
        public void BuildsTheUpdateListAddressAndClientFolder()
        {
            var server = new ServerInfo { Name = "Alpha" };
            Assert.Equal("http://h/core/UpdateInfo.xml", server.GetFullUpdateUrl("http://h/core/"));
            Assert.Equal("Alpha", server.GetFullFolderName());

            server.UpdateUrl = "/alpha/updateinfo.XML";
            server.FolderName = "AlphaClient";
            // The file-name check ignores case, so "updateinfo.XML" is kept as given and not
            // appended again.
            Assert.Equal("http://h/core/alpha/updateinfo.XML", server.GetFullUpdateUrl("http://h/core"));
            Assert.Equal("AlphaClient", server.GetFullFolderName());

            server.UpdateUrl = "https://mirror/alpha";
            // An absolute https address ignores the base and only gains the list's file name.
            Assert.Equal("https://mirror/alpha/UpdateInfo.xml", server.GetFullUpdateUrl("http://h/core/"));
        }
    }
}
