/*
 * Checks the host protocol end to end: after the handshake, GET:STATE/VER is answered with a CAN:
 * line starting with MAINTENANCE, and an unknown FOO:BAR command gets NAK:BAR.
 */
using Xunit;

namespace briteDor.Tests
{
    [Collection("Program")]
    public class StartTests
    {
        public StartTests(ProgramFixture program)
        {
        }

        [Fact]
        public void ServerAnswersHostAfterHandshake()
        {
            using (var host = new HostClient())
            {
                host.Handshake();
                host.Send("GET:STATE/VER");
                Assert.StartsWith("CAN:STATE/VER|MAINTENANCE", host.Read("CAN:"));
                host.Send("FOO:BAR");
                Assert.Equal("NAK:BAR", host.Read("NAK:"));
            }
        }
    }
}
