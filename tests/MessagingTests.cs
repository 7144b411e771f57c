using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CommandLine;
using Tallavel.Messaging;
using Xunit;

namespace Tallavel.Tests
{
    public class MessagingTests
    {
        public class EchoOptions : CommandOptions
        {
            [Option('t', "text", HelpText = "The text to echo")]
            public string Text { get; set; }
        }

        static MessagingTests()
        {
            Messenger.Instance.RegisterEndpoint(new MessengerEndpoint("echo", typeof(EchoOptions),
                m => m.Output = "echo:" + ((EchoOptions)m.Parameters).Text));
        }

        private static string NewPipeName() => "h3_test_" + Guid.NewGuid().ToString("N");

        [Fact]
        public void TypedLineReachesItsEndpointAndItsAnswerIsPrinted()
        {
            var originalIn = Console.In;
            var originalOut = Console.Out;
            var output = new StringWriter();
            try
            {
                Console.SetIn(new StringReader("echo --text \"hello there\"\n"));
                Console.SetOut(output);
                ConsoleListener.Instance.Start();
                SpinWait.SpinUntil(() => output.ToString().Contains("\n"), TimeSpan.FromSeconds(10));
            }
            finally
            {
                Console.SetIn(originalIn);
                Console.SetOut(originalOut);
            }

            Assert.Equal("echo:hello there\n", output.ToString());
        }

        [Fact]
        public void UnknownCommandWordIsAnsweredAsUnknown()
        {
            Assert.StartsWith("Unknown command 'nosuchcommand'", Messenger.Instance.Process("nosuchcommand -t x"));
        }

        [Fact]
        public void ArgumentsThatDoNotParseAreAnsweredWithTheUsage()
        {
            var answer = Messenger.Instance.Process("echo --bogus");

            Assert.Contains("Unknown option '--bogus'", answer);
            Assert.Contains("The text to echo", answer);
        }

        [Fact]
        public void ConsoleListenerMessageIsAnsweredOnTheSendersPipe()
        {
            var replies = new BlockingCollection<PipeMessage>();
            var pipeName = NewPipeName();
            PipeMessage reply;
            using (var listener = new PipeListener(pipeName, replies.Add))
            {
                listener.StartListener();
                var request = new PipeMessage(pipeName, "console", "echo -t hi", PipeMessage.TARGET_CONSOLE_LISTENER)
                {
                    SourcePid = Process.GetCurrentProcess().Id
                };

                Assert.True(ConsoleListener.Instance.ProcessPipeMessage(request));
                Assert.True(replies.TryTake(out reply, TimeSpan.FromSeconds(10)));
            }

            Assert.Equal("echo:hi", reply.Message);
        }

        [Fact]
        public void PipeMessageFromAnotherProcessReachesTheListener()
        {
            var received = new BlockingCollection<PipeMessage>();
            var pipeName = NewPipeName();
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // A second process writes through the real PipeWriter: Mono's C# shell running one line.
            var start = new ProcessStartInfo("csharp",
                $"-r:\"{Path.Combine(dir, "Tallavel.dll")}\" -e \"new Tallavel.Messaging.PipeWriter(\\\"{pipeName}\\\").Write(new Tallavel.Messaging.PipeMessage(\\\"child\\\", \\\"ping\\\", \\\"hello\\\"));\"")
            {
                UseShellExecute = false
            };
            start.EnvironmentVariables["MONO_PATH"] = dir;

            PipeMessage message;
            int childId;
            using (var listener = new PipeListener(pipeName, received.Add))
            {
                listener.StartListener();
                using (var child = Process.Start(start))
                {
                    childId = child.Id;
                    Assert.True(received.TryTake(out message, TimeSpan.FromSeconds(60)));
                    child.WaitForExit(10000);
                }
            }

            Assert.Equal("hello", message.Message);
            Assert.Equal(childId, message.SourcePid);
        }
    }
}
