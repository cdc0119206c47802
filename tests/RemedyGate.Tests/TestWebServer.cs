/*
 * Provides a throwaway HTTP source for the update tests. The constructor finds a free loopback
 * port, starts an HttpListener on it and runs a background loop that answers each request from
 * files under Root. AddSource writes a zip and a matching UpdateInfo.xml whose hashes are the
 * CRC32 of each file's UTF-8 content, so every source it writes is consistent. Requests records
 * the method and path of each request in arrival order, so tests can see which archives were
 * fetched. Dispose closes the listener, which ends the loop, then deletes Root.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using RemedyGate.Models;
using RemedyGate.Services;

namespace RemedyGate.Tests
{
    /// <summary>
    /// Serves a temporary folder on 127.0.0.1 (GET and HEAD, 404 for what is missing) and records each request
    /// </summary>
    public sealed class TestWebServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public string Root { get; } = Directory.CreateTempSubdirectory("remedygate-source-").FullName;

        public string Url { get; }

        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        public TestWebServer()
        {
            // Port 0 lets the OS choose a free port. The probe is stopped so that HttpListener can
            // bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            // HttpListener requires each prefix to end with a slash.
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // The serving loop runs in the background for the server's lifetime; the constructor
            // does not wait for it.
            _ = Task.Run(Serve);
        }

        /// <summary>
        /// Writes an update source: one zip archive holding the files, and an UpdateInfo.xml naming them. Returns the list's path.
        /// </summary>
        public string AddSource(string folder, string archiveName, params (string Name, string Content)[] files)
        {
            string dir = Path.Combine(Root, folder);
            Directory.CreateDirectory(dir);
            using (var archive = ZipFile.Open(Path.Combine(dir, archiveName), ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    // Each writer is disposed before the next entry is created. In Create mode a
                    // zip archive allows only one open entry stream, and disposing also flushes
                    // the text.
                    using var writer = new StreamWriter(archive.CreateEntry(file.Name).Open());
                    writer.Write(file.Content);
                }
            }

            // Hashes are taken over UTF-8 bytes, matching StreamWriter's default UTF-8 without
            // BOM, so each listed CRC32 matches the archived file.
            var info = new UpdateInfo
            {
                Version = "1",
                Files = files.Select(f => new UpdateFileMeta
                {
                    Name = f.Name,
                    Hash = OrionCrc32.ComputeString(Encoding.UTF8.GetBytes(f.Content)),
                    ArchiveFileName = archiveName
                }).ToList()
            };
            string listPath = Path.Combine(dir, "UpdateInfo.xml");
            using (var stream = File.Create(listPath))
                new XmlSerializer(typeof(UpdateInfo)).Serialize(stream, info);
            return listPath;
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Closing the listener makes this wait throw, which is how the loop ends.
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                // The unescaped path is mapped under Root, so "/base/base.zip" reads
                // Root/base/base.zip.
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                Requests.Enqueue($"{context.Request.HttpMethod} {path}");
                string file = Path.Combine(Root, path.TrimStart('/'));
                var response = context.Response;
                if (File.Exists(file))
                {
                    byte[] content = File.ReadAllBytes(file);
                    response.ContentLength64 = content.Length;
                    // HEAD gets only the length. Any other method besides GET is answered the same
                    // way, without a body.
                    if (context.Request.HttpMethod == "GET")
                        await response.OutputStream.WriteAsync(content);
                }
                else
                {
                    response.StatusCode = 404;
                }
                // Closing sends the response; a 404 goes out with no body.
                response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
            Directory.Delete(Root, true);
        }
    }
}
