/*
 * Sends a sequence of messages through one host process and checks ECHO, VERSION, unknown and
 * missing types, two frames written together, and a clean exit once input closes.
 */
using Xunit;

namespace NativeHost.Signer.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void AnswersEachMessageOverOneProcessAndExitsWhenInputCloses()
        {
            var host = new Host();

            var echo = host.Send(new { type = "ECHO", nonce = "n-1" });
            Assert.Equal("ok", (string)echo["text"]);
            Assert.Equal("ok", (string)echo["result"]);
            Assert.Equal("n-1", (string)echo["nonce"]);

            var version = host.Send(new { type = "VERSION" });
            Assert.Equal("NativeHostSigner", (string)version["extension"]);
            // The reported version must be the signer assembly's own, found through its
            // Certificate type.
            Assert.Equal(typeof(Certificate).Assembly.GetName().Version.ToString(), (string)version["version"]);

            Assert.Equal("NAO_EXISTE", (string)host.Send(new { type = "NAO_EXISTE" })["result"]);
            // With no type the result names the null check, and the host keeps answering
            // afterwards.
            Assert.Equal("Type == null", (string)host.Send(new { nonce = "n-2" })["result"]);

            // Both frames go out in one write, so the host must split its input by the length
            // prefixes; an unknown type comes back as its own name, non-ASCII letters included.
            var together = host.SendAll(new { type = "ECHO", nonce = "n-3" }, new { type = "ASSINATURA_CONFIÁVEL" });
            Assert.Equal("n-3", (string)together[0]["nonce"]);
            Assert.Equal("ASSINATURA_CONFIÁVEL", (string)together[1]["result"]);

            Assert.Equal(0, host.Close());
        }
    }
}
