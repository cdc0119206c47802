/*
 * Runs UpdateService against a fresh TestWebServer holding a base client, a custom client and two
 * custom file packages, of which only "on" is enabled. Each test gets its own uniquely named
 * client folder under the application folder, and Dispose removes it along with the served
 * sources. The expected layering is base, then custom client, then enabled packages. So data/b.txt
 * should end as "package b", and a.txt keeps the base text because the disabled package is
 * ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using RemedyGate.Models;
using RemedyGate.Services;
using Xunit;

namespace RemedyGate.Tests
{
    /// <summary>
    /// The update jobs against a served base client, custom client and two custom file packages
    /// </summary>
    public class UpdateServiceTests : IDisposable
    {
        private readonly TestWebServer _web = new TestWebServer();
        private readonly UpdateService _service = new UpdateService();
        /// <summary>
        /// The Guid gives each test instance its own client folder.
        /// </summary>
        private readonly ServerInfo _server = new ServerInfo { Name = "Test", FolderName = "client-" + Guid.NewGuid().ToString("N") };
        /// <summary>
        /// IsOriginal is false, so the custom client named "custom" is laid over the base.
        /// </summary>
        private readonly CustomClientOption _client = new CustomClientOption { Name = "custom" };
        private readonly ServerCore _core;
        private readonly List<CustomFilePackage> _packages;
        private readonly List<string> _messages = new List<string>();

        public UpdateServiceTests()
        {
            // Base lists a.txt and data/b.txt; the custom client and the enabled package both
            // replace data/b.txt, and the package adds c.txt, for three merged files.
            _web.AddSource("base", "base.zip", ("a.txt", "base a"), ("data/b.txt", "base b"));
            _web.AddSource("clients/custom", "custom.zip", ("data/b.txt", "custom b"));
            _web.AddSource("packages/on", "pkg.zip", ("data/b.txt", "package b"), ("c.txt", "package c"));
            // The disabled package would replace a.txt if it were used; the tests expect the base
            // text instead.
            _web.AddSource("packages/off", "pkg.zip", ("a.txt", "disabled a"));
            // The custom client is expected under CustomClientsUrl by its name, and "/files" is
            // filled only by the DownloadCustomFiles test.
            _core = new ServerCore
            {
                Name = "core",
                BaseUpdateUrl = _web.Url + "/base/",
                CustomClientsUrl = _web.Url + "/clients",
                CustomFilesUrl = _web.Url + "/files"
            };
            _packages = new List<CustomFilePackage>
            {
                new CustomFilePackage { Name = "off", UpdateInfoUrl = _web.Url + "/packages/off/UpdateInfo.xml", IsEnabled = false },
                new CustomFilePackage { Name = "on", UpdateInfoUrl = _web.Url + "/packages/on/UpdateInfo.xml", IsEnabled = true }
            };
        }

        /// <summary>
        /// Resolved against the application folder, where the service is expected to write.
        /// </summary>
        private string ClientFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _server.GetFullFolderName());

        private void WriteClientFile(string name, string content)
        {
            string path = Path.Combine(ClientFolder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        private string ReadClientFile(string name) => File.ReadAllText(Path.Combine(ClientFolder, name));

        /// <summary>
        /// Collects each status message in order, for comparison with the events.
        /// </summary>
        private Task<bool> Check(ServerCore core) => _service.CheckForUpdates(_server, core, _client, _packages, _messages.Add);

        [Fact]
        public async Task CheckForUpdates_ComparesTheClientFolderWithTheMergedLists()
        {
            var events = new List<string>();
            // The event must report the same messages as the callback, in the same order, as
            // checked below.
            _service.CheckProgressChanged += (_, message) => events.Add(message);

            // No folder exists yet, so the check asks for a full download.
            Assert.True(await Check(_core));
            Assert.Equal("Client folder not found - full download required", _messages.Last());

            // a.txt is current, data/b.txt differs from the winning "package b" and c.txt is
            // absent, giving 1 missing and 1 outdated.
            WriteClientFile("a.txt", "base a");
            WriteClientFile("data/b.txt", "old b");
            Assert.True(await Check(_core));
            Assert.Equal("Updates needed: 1 missing, 1 outdated", _messages.Last());
            Assert.Equal(_messages, events);

            string failure = null;
            _service.UpdateCheckFailed += (_, message) => failure = message;
            // No list is served under /nothing, so the check must return false and report through
            // UpdateCheckFailed.
            var unserved = new ServerCore { Name = "empty", BaseUpdateUrl = _web.Url + "/nothing", CustomClientsUrl = _core.CustomClientsUrl };
            Assert.False(await Check(unserved));
            Assert.StartsWith("Base update list could not be loaded", failure);

            failure = null;
            // A null core must also fail through the event and a false result, not an exception.
            Assert.False(await Check(null));
            Assert.NotNull(failure);
        }

        [Fact]
        public async Task PerformUpdate_WritesTheWinningFilesAndSkipsCurrentArchives()
        {
            await _service.PerformUpdate(_server, _core, _client, _packages, null);
            Assert.Equal("base a", ReadClientFile("a.txt"));
            Assert.Equal("package b", ReadClientFile("data/b.txt"));
            Assert.Equal("package c", ReadClientFile("c.txt"));

            WriteClientFile("data/b.txt", "old b");
            // Clearing the log leaves only the second run's requests.
            _web.Requests.Clear();
            // Only the stale file's winning archive is fetched again; base.zip and custom.zip hold
            // no outdated file, so they must not be requested.
            await _service.PerformUpdate(_server, _core, _client, _packages, null);
            Assert.Equal("package b", ReadClientFile("data/b.txt"));
            Assert.Contains("GET /packages/on/pkg.zip", _web.Requests);
            Assert.DoesNotContain(_web.Requests, request => request.EndsWith("base.zip") || request.EndsWith("custom.zip"));

            // Everything matches now, so the check returns false and counts the three merged
            // files.
            Assert.False(await Check(_core));
            Assert.Equal("All 3 files are up to date", _messages.Last());
        }

        [Fact]
        public async Task PerformUpdate_ThrowsWhenAnArchivedFileDoesNotMatchItsHash()
        {
            string list = _web.AddSource("bad", "bad.zip", ("a.txt", "real a"));
            string hash = OrionCrc32.ComputeString(Encoding.UTF8.GetBytes("real a"));
            // Replacing the listed hash makes the archived file mismatch, so the update must throw
            // InvalidOperationException rather than accept it.
            File.WriteAllText(list, File.ReadAllText(list).Replace(hash, "00000000"));

            var core = new ServerCore { Name = "bad", BaseUpdateUrl = _web.Url + "/bad" };
            await Assert.ThrowsAsync<InvalidOperationException>(() => _service.PerformUpdate(_server, core, null, null, null));
        }

        [Fact]
        public async Task DownloadCustomFiles_FetchesEachFilesArchiveIntoTheTargetFolder()
        {
            _web.AddSource("files/extra", "extra.zip", ("one.txt", "one"), ("sub/two.txt", "two"));
            var progress = new ProgressRecorder();

            // The package name is joined to CustomFilesUrl, so "extra" is read from /files/extra,
            // and the last progress value must be 100.
            await _service.DownloadCustomFiles(_core, "extra", ClientFolder, progress, default);
            Assert.Equal("one", ReadClientFile("one.txt"));
            Assert.Equal("two", ReadClientFile("sub/two.txt"));
            Assert.Equal(100, progress.Values.Last());

            // A core without CustomFilesUrl and a package with no served list must both throw
            // InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(
                () => _service.DownloadCustomFiles(new ServerCore { Name = "bare" }, "extra", ClientFolder, progress, default));
            await Assert.ThrowsAsync<InvalidOperationException>(
                () => _service.DownloadCustomFiles(_core, "missing", ClientFolder, progress, default));
        }

        [Fact]
        public async Task DownloadCustomClientOnly_WritesTheCustomClientsFiles()
        {
            // An original client has no files of its own, so nothing is written and the folder is
            // not even created.
            await _service.DownloadCustomClientOnly(_server, _core, new CustomClientOption { Name = "custom", IsOriginal = true }, null);
            Assert.False(Directory.Exists(ClientFolder));

            await _service.DownloadCustomClientOnly(_server, _core, _client, null);
            Assert.Equal("custom b", ReadClientFile("data/b.txt"));

            // Two entries with the same file name in different subfolders must each reach their
            // own path.
            _web.AddSource("clients/twins", "twins.zip", ("x/same.txt", "x"), ("y/same.txt", "y"));
            await _service.DownloadCustomClientOnly(_server, _core, new CustomClientOption { Name = "twins" }, null);
            Assert.Equal("x", ReadClientFile("x/same.txt"));
            Assert.Equal("y", ReadClientFile("y/same.txt"));
        }

        [Fact]
        public async Task FindArchiveUrlForCustomFiles_TakesTheFirstEnabledPackageThatServesIt()
        {
            // The disabled package also serves pkg.zip, yet the enabled one's address is returned:
            // its list's folder plus the archive name.
            Assert.Equal(_web.Url + "/packages/on/pkg.zip", await _service.FindArchiveUrlForCustomFiles("pkg.zip", _packages));
            Assert.Null(await _service.FindArchiveUrlForCustomFiles("none.zip", _packages));

            // Availability follows the server's answer: an existing file gives true, and a 404
            // gives false.
            Assert.True(await _service.CheckUrlAvailability(_web.Url + "/base/base.zip"));
            Assert.False(await _service.CheckUrlAvailability(_web.Url + "/base/none.zip"));
        }

        public void Dispose()
        {
            _web.Dispose();
            // The folder exists only if the test wrote into it.
            if (Directory.Exists(ClientFolder))
                Directory.Delete(ClientFolder, true);
        }

        /// <summary>
        /// Keeps every reported value so that a test can check the last one.
        /// </summary>
        private class ProgressRecorder : IProgress<double>
        {
            public List<double> Values { get; } = new List<double>();

            public void Report(double value) => Values.Add(value);
        }
    }
}
