/*
 * Runs Main through reflection with Console.Out redirected into a StringWriter and checks the
 * printed text: a time and header fields for localhost, or a failure message and no time for
 * unreachable hosts.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace myNTPTime.Tests
{
    // Runs the program's own Main, as `dotnet run` does, with the console captured.
    // The localhost test needs the time server from stubs/ntp-server.sh.
    public class MainTests
    {
        static string Run(params string[] args)
        {
            var output = new StringWriter();
            var original = Console.Out;
            Console.SetOut(output);
            try
            {
                // Wrapping args makes Invoke pass it as Main's single string[] parameter rather
                // than as separate arguments.
                Assembly.Load("myNTPTime").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restored in finally so that a Main that throws does not leave later tests
                // writing into this StringWriter.
                Console.SetOut(original);
            }
            return output.ToString();
        }

        [Fact]
        public void LocalhostPrintsTimeAndHeaderFields()
        {
            string output = Run("localhost");

            Assert.StartsWith("localhost--> Local: ", output);
            int utc = output.IndexOf("; UTC: ") + "; UTC: ".Length;
            // Takes the text after the 7-character "; UTC: " marker up to the next newline.
            DateTime sent = DateTime.Parse(output.Substring(utc, output.IndexOf('\n', utc) - utc));
            Assert.InRange((sent - DateTime.UtcNow).TotalSeconds, -5, 5);
            Assert.Contains("LeapIndicator = No warning,", output);
            Assert.Contains("Mode = Server,", output);
            Assert.Contains("Stratum = 10,", output);
            Assert.Contains("ReferenceID = 127.127.1.1,", output);
            Assert.Contains("StratumDescription = Second Reference (i.e. via ntp) }", output);
        }

        [Theory]
        [InlineData("time.corp.example")]
        [InlineData("nothere.invalid", "nothere.invalid")]
        public void UnreachableServerPrintsMessageAndNoTime(string label, params string[] args)
        {
            // For the first case args is empty, so Main runs without arguments.
            string output = Run(args);

            Assert.StartsWith(label + "--> ", output);
            Assert.Contains("It is just not working: ", output);
            Assert.DoesNotContain("Local:", output);
        }
    }
}
