/*
 * Runs a CONVERT_DOC_2_PDF round trip against a local Python file server: the host downloads a
 * .docx from it, converts it to PDF and posts the result back. The test then checks the file the
 * server stored and the host's reply. A second request, for a file the server lacks, checks the
 * error reply and that the same host still exits with code 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NativeHost.Signer.Tests
{
    public class ConvertTests
    {
        [Fact]
        public void ConvertsTheDownloadedDocumentAndPostsThePdf()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine("data", "doc.docx"), Path.Combine(folder, "doc.docx"));
            // Binding to port 0 lets the OS pick a free port; the listener is stopped so the
            // Python server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var origin = "http://127.0.0.1:" + port;
            using (var server = Process.Start(new ProcessStartInfo("python3", $"docserver.py {port} \"{folder}\"") { UseShellExecute = false }))
            {
                try
                {
                    WaitForConnection(port);
                    var host = new Host();

                    var reply = host.Send(new { type = "CONVERT_DOC_2_PDF", empresa = "7", idCorresp = "42", usuario = "maria", origin, fileName = origin + "/doc.docx" });
                    // The posted PDF must be the only file stored under the empresa and idCorresp
                    // folders, here 7/42.
                    var pdf = Assert.Single(Directory.GetFiles(Path.Combine(folder, "7", "42")));
                    Assert.StartsWith("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 4));
                    // pdfConverted is itself a JSON string, whose bytes field must equal the
                    // stored file's length.
                    var answer = JObject.Parse((string)reply["pdfConverted"]);
                    Assert.Equal("maria", (string)answer["usuario"]);
                    Assert.Equal(new FileInfo(pdf).Length, (long)answer["bytes"]);

                    var missing = host.Send(new { type = "CONVERT_DOC_2_PDF", empresa = "7", idCorresp = "42", usuario = "maria", origin, fileName = origin + "/falta.docx", nonce = "n-3" });
                    Assert.Equal("error", (string)missing["result"]);
                    // The error text must carry the HTTP 404 status, and the request's nonce must
                    // be copied into the error reply.
                    Assert.Contains("404", (string)missing["response"]);
                    Assert.Equal("n-3", (string)missing["nonce"]);
                    Assert.Equal(0, host.Close());
                }
                finally
                {
                    server.Kill();
                }
            }
        }

        private static void WaitForConnection(int port)
        {
            // Polls every 100 ms while the server starts; once tries reaches 100 the filter stops
            // catching, so the SocketException escapes and fails the test after about 10 seconds.
            for (var tries = 0; ; tries++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException) when (tries < 100)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }
    }
}
