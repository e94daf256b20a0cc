/*
 * Runs the client's Main in-process against an in-memory SmsGateway that GatewayFixture starts on
 * localhost:8765 and stops after the class. Standard output and standard error are captured
 * together, and each run's exit code is checked. Most tests register a fresh account first, so its
 * credits start at the gateway's 10. Parallel runs are off for the assembly because Run swaps the
 * process-wide Console writers and all tests share one gateway and its state.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace program
{
    public class GatewayFixture : IDisposable
    {
        private readonly SmsGateway _gateway = new SmsGateway();

        public GatewayFixture()
        {
            // Removes any dispositions.xml left in the test output directory before the gateway
            // starts.
            File.Delete(Path.Combine(AppContext.BaseDirectory, "dispositions.xml"));
            _gateway.Start("http://localhost:8765/", TextWriter.Null);
        }

        public void Dispose()
        {
            _gateway.Stop();
        }
    }

    public class ProgramTests : IClassFixture<GatewayFixture>
    {
        private static string Run(int expectedExitCode, params string[] args)
        {
            StringWriter output = new StringWriter();
            TextWriter standardOutput = Console.Out;
            TextWriter standardError = Console.Error;
            Console.SetOut(output);
            // Both streams go to one writer, so the returned text holds usage and error messages
            // in the order they were written.
            Console.SetError(output);
            try
            {
                Assert.Equal(expectedExitCode, typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args }));
            }
            finally
            {
                // Restored in finally so that a failed exit-code assertion does not leave Console
                // redirected for later tests.
                Console.SetOut(standardOutput);
                Console.SetError(standardError);
            }
            return output.ToString();
        }

        private static string[] Lines(string output)
        {
            // Splitting on both characters and dropping empty entries gives the same lines for
            // \r\n and \n endings.
            return output.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string[] Register()
        {
            // A 32-hex-digit Guid makes each email unique, so the gateway does not refuse it as a
            // duplicate.
            string email = Guid.NewGuid().ToString("N") + "@example.com";
            string answer = Run(0, "register-user", email);
            // Returns the login and the password, and the password is read from the XML that
            // register-user prints.
            return new string[] { email, Regex.Match(answer, "<password>(.+)</password>").Groups[1].Value };
        }

        [Fact]
        public void RegisterUserAnswersTheNewAccountAndRefusesItTwice()
        {
            string answer = Run(0, "register-user", "jan@example.com");
            Assert.Contains("<login>jan@example.com</login>", answer);
            Assert.Contains("<credits>10</credits>", answer);
            // A second registration of the same email is refused with status 422. The test expects
            // that code in the message Main prints before it exits 1.
            Assert.Contains("(422)", Run(1, "register-user", "jan@example.com"));
        }

        [Fact]
        public void RegisterCompanyAnswersTheNewAccount()
        {
            string answer = Run(0, "register-company", "firma@example.com", "Firma", "5260001234", "Ulica 1", "00-001", "Warszawa");
            Assert.Contains("<login>firma@example.com</login>", answer);
        }

        [Fact]
        public void CreditsAreTheAccountsAndMinusOneForAWrongPassword()
        {
            string[] account = Register();
            Assert.Equal("10", Run(0, "credits", account[0], account[1]).Trim());
            // A wrong password is expected to print -1 with exit code 0 rather than fail.
            Assert.Equal("-1", Run(0, "credits", account[0], "wrong").Trim());
        }

        [Fact]
        public void CountPrintsTheTextsSmsParts()
        {
            // 161 plain characters exceed 160, so they count in 153-character parts: (161 + 152) /
            // 153 = 2.
            Assert.Equal("2", Run(0, "count", new string('a', 161)).Trim());
        }

        [Fact]
        public void SendMarksEachMessageSentAndPrintsTheCreditsLeft()
        {
            string[] account = Register();
            string output = Run(0, "send", account[0], account[1], "48500100200", "Hello", "+48500100201", "Hi");
            // Two one-part messages cost 2 of 10 credits, leaving 8. The credits line is expected
            // before the lines for each message.
            Assert.Matches(@"^credits left: 8\r?\n\d+ 48500100200 sent\r?\n\d+ \+48500100201 sent\r?\n$", output);
        }

        [Fact]
        public void SendWithBadRecipientsListsExactlyThoseNotSent()
        {
            string[] account = Register();
            string output = Run(0, "send", account[0], account[1], "48500100200", "Hello", "12", "Bad", "48500100201", "Hi", "abc", "Bad");
            // 12 and abc fail the gateway's phone check, which rejects the whole request and
            // charges nothing. Credits stay 10, and only the bad entries print, each with an empty
            // id.
            Assert.Matches(@"^credits left: 10\r?\n 12 not sent\r?\n abc not sent\r?\n$", output);
        }

        [Fact]
        public void SendBeyondTheCreditsLeavesTheMessagesThatDoNotFitNotSent()
        {
            string[] account = Register();
            // 460 characters make (460 + 152) / 153 = 4 parts. The first two messages take 8 of 10
            // credits, and the third needs 4 with only 2 left, so it is not sent.
            string text = new string('a', 460);
            string output = Run(0, "send", account[0], account[1], "48500100200", text, "48500100201", text, "48500100202", text);
            Assert.Matches(@"^credits left: 2\r?\n\d+ 48500100200 sent\r?\n\d+ 48500100201 sent\r?\n\d+ 48500100202 not sent\r?\n$", output);
        }

        [Fact]
        public void QueryShowsQueriedRightAfterTheSendAndSentAfterTheDelivery()
        {
            string[] account = Register();
            Run(0, "send", account[0], account[1], "48500100200", "Hello", "48500100201", "Hi");
            // The last listed disposition is taken to be the one just sent.
            string dispositionId = Lines(Run(0, "dispositions"))[^1];
            // Right after sending, the gateway still reports queued, which the client is expected
            // to show as Queried.
            Assert.Matches(@"^\d+ Queried\r?\n\d+ Queried\r?\n$", Run(0, "query", account[0], account[1], dispositionId));
            // Waits past the gateway's one-second delay, after which queued messages report sent.
            Thread.Sleep(1100);
            Assert.Matches(@"^\d+ Sent\r?\n\d+ Sent\r?\n$", Run(0, "query", account[0], account[1], dispositionId));
        }

        [Fact]
        public void DispositionsListsEachSentDisposition()
        {
            string[] account = Register();
            // Index 1 skips the credits line, and the message id is the first word.
            string firstMessageId = Lines(Run(0, "send", account[0], account[1], "48500100200", "Hello"))[1].Split(' ')[0];
            string secondMessageId = Lines(Run(0, "send", account[0], account[1], "48500100201", "Hi"))[1].Split(' ')[0];
            string[] dispositionIds = Lines(Run(0, "dispositions"));
            // The two newest dispositions are expected at the end of the list, in sending order.
            Assert.StartsWith(firstMessageId + " ", Run(0, "query", account[0], account[1], dispositionIds[^2]));
            Assert.StartsWith(secondMessageId + " ", Run(0, "query", account[0], account[1], dispositionIds[^1]));
        }

        [Fact]
        public void RemoveOfADispositionsLastMessageTakesTheDispositionOffTheList()
        {
            string[] account = Register();
            string[] sent = Lines(Run(0, "send", account[0], account[1], "48500100200", "Hello", "48500100201", "Hi"));
            string dispositionId = Lines(Run(0, "dispositions"))[^1];
            // Removing one of the two messages must leave the disposition listed, and removing the
            // second must drop it.
            Run(0, "remove", sent[1].Split(' ')[0]);
            Assert.Contains(dispositionId, Lines(Run(0, "dispositions")));
            Run(0, "remove", sent[2].Split(' ')[0]);
            Assert.DoesNotContain(dispositionId, Lines(Run(0, "dispositions")));
        }

        [Fact]
        public void NoOrShortCommandPrintsTheUsageAndExitsOne()
        {
            Assert.StartsWith("usage:", Run(1));
            // Four arguments miss the send guard of at least five, so the usage prints.
            Assert.StartsWith("usage:", Run(1, "send", "login", "password", "48500100200"));
        }
    }
}
