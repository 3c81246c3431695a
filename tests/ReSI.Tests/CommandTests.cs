using System.IO;
using ReSI.Models;
using ReSI.SSH;
using Xunit;

namespace ReSI.Tests
{
    public class CommandTests
    {
        public CommandTests()
        {
            TestEnvironment.Init();
        }

        [Fact]
        public void A_command_starts_with_the_forwardings_local_address_and_port()
        {
            var output = Path.Combine(TestEnvironment.NewFolder(), "out.txt");
            var command = new Command(1, "Client", "/bin/sh", $"-c \"echo %HOST% %PORT% > {output}\"");
            var forwarding = new SshForwarding { LocalBound = "127.0.0.5", LocalPort = 3389 };

            var process = command.Start(forwarding);

            Assert.True(process.WaitForExit(10000));
            Assert.Equal("127.0.0.5 3389", File.ReadAllText(output).Trim());
            Assert.Null(new Command(2, "Missing", "/no/such/program", "").Start(forwarding));
        }
    }
}
