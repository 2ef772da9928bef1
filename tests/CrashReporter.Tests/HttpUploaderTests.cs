/*
 * Tests HttpUploader.UploadAsync against an HttpListener on a free loopback port that answers one
 * request with a chosen status and hands back the raw body. The first test splits that body into
 * multipart parts and checks that each text field and each file arrives once, with the right name,
 * filename and content. The second checks that a 500 reply comes back as a response rather than an
 * exception, and that a file path that does not exist makes UploadAsync throw
 * FileNotFoundException.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace CrashReporter.Tests
{
    public class HttpUploaderTests
    {
        [Fact]
        public async Task UploadAsync_PostsEveryFieldAndFileAsOneMultipartForm()
        {
            string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var files = new Dictionary<string, string>
            {
                { "minidump", Path.Combine(directory, "abc.dmp") },
                { "trace", Path.Combine(directory, "abc.trace") },
            };
            File.WriteAllText(files["minidump"], "dump bytes");
            File.WriteAllText(files["trace"], "at Main()\nat Run()");
            var data = new Dictionary<string, string>
            {
                { "uuid", "1234-5678" }, { "project", "Foo" }, { "uploader", "Ann" }, { "comment", "clicked Save" },
            };

            using (var listener = StartListener(out string url))
            {
                // ReceiveOne is started but not awaited yet, because it only finishes after the
                // uploader's request arrives, and the uploader only returns once ReceiveOne has
                // sent its response.
                var request = ReceiveOne(listener, HttpStatusCode.OK);
                HttpResponseMessage response = await HttpUploader.UploadAsync(url + "minidumps", data, files);
                string body = await request;

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                // Splitting on each CRLF followed by a line starting with "--" removes the
                // boundary lines. Keeping only pieces that contain Content-Disposition drops the
                // preamble and whatever follows the closing boundary, so four fields and two files
                // give six parts.
                var parts = Regex.Split(body, "\r\n--[^\r\n]*").Where(p => p.Contains("Content-Disposition")).ToList();
                Assert.Equal(data.Count + files.Count, parts.Count);
                foreach (var field in data)
                {
                    // A text field must have no filename parameter, which is what tells it apart
                    // from a file part.
                    Assert.Contains(parts, p => PartParameter(p, "name") == field.Key && PartParameter(p, "filename") == null && PartBody(p) == field.Value);
                }
                foreach (var file in files)
                {
                    // The filename parameter is expected to be the full path that was passed in
                    // the files dictionary.
                    Assert.Contains(parts, p => PartParameter(p, "name") == file.Key && PartParameter(p, "filename") == file.Value && PartBody(p) == File.ReadAllText(file.Value));
                }
            }
        }

        [Fact]
        public async Task UploadAsync_ReturnsServerErrorsAndThrowsOnMissingFile()
        {
            using (var listener = StartListener(out string url))
            {
                var request = ReceiveOne(listener, HttpStatusCode.InternalServerError);
                HttpResponseMessage response = await HttpUploader.UploadAsync(url, new Dictionary<string, string> { { "uuid", "1" } }, new Dictionary<string, string>());
                await request;
                Assert.False(response.IsSuccessStatusCode);
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);

                var missing = new Dictionary<string, string> { { "log", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".log") } };
                await Assert.ThrowsAsync<FileNotFoundException>(() => HttpUploader.UploadAsync(url, new Dictionary<string, string>(), missing));
            }
        }

        private static HttpListener StartListener(out string url)
        {
            // Port 0 lets the system choose a free port. The probe is then stopped so that
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            url = string.Format("http://localhost:{0}/", port);
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            return listener;
        }

        private static async Task<string> ReceiveOne(HttpListener listener, HttpStatusCode status)
        {
            var context = await listener.GetContextAsync();
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = await reader.ReadToEndAsync();
            }
            context.Response.StatusCode = (int)status;
            context.Response.Close();
            return body;
        }

        private static string PartParameter(string part, string parameter)
        {
            // The semicolon before optional whitespace keeps "name" from matching inside
            // "filename". The value stops at a quote, a semicolon or the end of the line, and null
            // means the parameter is absent.
            var match = Regex.Match(part, ";\\s*" + parameter + "=\"?([^\";\r\n]+)");
            return match.Success ? match.Groups[1].Value : null;
        }

        private static string PartBody(string part)
        {
            // The body begins after the blank line that ends the part headers, and its trailing
            // CRLF was already removed by the split.
            return part.Substring(part.IndexOf("\r\n\r\n") + 4);
        }
    }
}
