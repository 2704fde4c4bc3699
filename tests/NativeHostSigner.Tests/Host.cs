/*
 * Each message is serialized with Json.NET and prefixed by its UTF-8 byte length as a 4-byte
 * integer in the machine's byte order; replies are read back in the same framing, one per message
 * sent. A Host keeps one process across all its calls, so tests can check that the host keeps
 * serving after several messages. Close ends the process by closing its input.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NativeHost.Signer.Tests
{
    // Runs the built host as the browser does: framed JSON over its standard input and output.
    sealed class Host
    {
        private readonly Process process;

        public Host(string configHome = null)
        {
            var start = new ProcessStartInfo("mono", "NativeHostSigner.exe")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            };
            // MONO_IOMAP=all makes Mono match file paths regardless of case and of backslash or
            // slash separators.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Without a config home the host inherits the test runner's XDG_CONFIG_HOME.
            if (configHome != null) start.EnvironmentVariables["XDG_CONFIG_HOME"] = configHome;
            process = Process.Start(start);
        }

        public JObject Send(object message) => SendAll(message)[0];

        // Writes all the messages at once, before reading any reply.
        public JObject[] SendAll(params object[] messages)
        {
            var frames = new MemoryStream();
            foreach (var message in messages)
            {
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
                frames.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                frames.Write(bytes, 0, bytes.Length);
            }
            var stdin = process.StandardInput.BaseStream;
            frames.WriteTo(stdin);
            stdin.Flush();
            // Replies are read on a task so that a host that stalls or answers too few frames
            // cannot hang the test past one minute; for each message the 4-byte length is read
            // first, then exactly that many bytes.
            var replies = Task.Run(() => messages.Select(m => JObject.Parse(Encoding.UTF8.GetString(ReadExactly(BitConverter.ToInt32(ReadExactly(4), 0))))).ToArray());
            if (!replies.Wait(TimeSpan.FromMinutes(1)))
            {
                process.Kill();
                throw new TimeoutException("no whole reply from the host");
            }
            return replies.Result;
        }

        public int Close()
        {
            // Closing stdin tells the host to end; its exit code is returned for tests to assert
            // as 0.
            process.StandardInput.Close();
            process.WaitForExit();
            return process.ExitCode;
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            // Stream.Read may return fewer bytes than asked, so it loops until count bytes arrive;
            // a return of 0 means the host's output has ended.
            for (int read = 0, n; read < count; read += n)
                if ((n = process.StandardOutput.BaseStream.Read(buffer, read, count - read)) == 0)
                    throw new EndOfStreamException("host closed its output");
            return buffer;
        }
    }
}
