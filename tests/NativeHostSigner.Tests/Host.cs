using System;
using System.Diagnostics;
using System.IO;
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
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (configHome != null) start.EnvironmentVariables["XDG_CONFIG_HOME"] = configHome;
            process = Process.Start(start);
        }

        public JObject Send(object message)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            var stdin = process.StandardInput.BaseStream;
            stdin.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
            stdin.Write(bytes, 0, bytes.Length);
            stdin.Flush();
            var reply = Task.Run(() => Encoding.UTF8.GetString(ReadExactly(BitConverter.ToInt32(ReadExactly(4), 0))));
            if (!reply.Wait(TimeSpan.FromMinutes(1)))
            {
                process.Kill();
                throw new TimeoutException("no whole reply from the host");
            }
            return JObject.Parse(reply.Result);
        }

        public int Close()
        {
            process.StandardInput.Close();
            process.WaitForExit();
            return process.ExitCode;
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = process.StandardOutput.BaseStream.Read(buffer, read, count - read)) == 0)
                    throw new EndOfStreamException("host closed its output");
            return buffer;
        }
    }
}
