/*
 * Exercises the file-based MCE client against MceServer.Serve, which answers each command with the
 * same text, and the named-pipe client with no server at all. Each test gets a fresh folder under
 * the temp path, deleted in Dispose if a test created it.
 */
using System;
using System.IO;
using System.Threading;

using RENMETO.Util.MCE;
using Stubs;
using Xunit;

namespace RENMETO.Util.Tests
{
    public class MessagingTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public void Dispose()
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        [Fact]
        public void MceServerAnswersEachMessage()
        {
            var stop = new CancellationTokenSource();
            // Background, so a server left running cannot keep the process alive; the finally
            // block cancels and joins it before Dispose removes the folder.
            var server = new Thread(() => MceServer.Serve(folder, 7001, stop.Token));
            server.IsBackground = true;
            server.Start();
            try
            {
                var client = new Client(folder, 7001);
                string response;
                Assert.True(client.SendMessage("status", out response));
                Assert.Equal("status", response);
                Assert.True(client.Connect());

                Assert.True(client.SendMessage("stop job 7", out response, TimeSpan.FromSeconds(10)));
                Assert.Equal("stop job 7", response);
                // The pattern matches both request and response files, so none may be left behind.
                Assert.Empty(Directory.GetFiles(client.MCEPath, "*.re*"));
            }
            finally
            {
                stop.Cancel();
                server.Join();
            }
        }

        [Fact]
        public void MceSendTimesOutWithoutServerAndLeavesNoRequest()
        {
            var client = new Client(folder, 7002);
            // No server creates the folder here, so the test does; without a server Connect gives
            // false.
            Directory.CreateDirectory(client.MCEPath);
            Assert.False(client.Connect());

            string response;
            // After the 300 ms wait the send gives false and an empty response, and removes its
            // request file.
            Assert.False(client.SendMessage("status", out response, TimeSpan.FromMilliseconds(300)));
            Assert.Equal(string.Empty, response);
            Assert.Empty(Directory.GetFiles(client.MCEPath, "*.request"));
        }

        [Fact]
        public void NamedPipeWithoutServerGivesFalseAndEmptyReply()
        {
            string reply;
            Assert.False(new KcNamedPipeClient("a name no server uses").SendMessage("status", out reply));
            Assert.Equal(string.Empty, reply);
        }
    }
}
