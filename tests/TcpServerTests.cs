/*
 * Drives TcpServer over real loopback sockets on port 6000, giving each test its own 127.0.0.x
 * address so the servers do not collide. The server adds sockets outside the test thread, so the
 * tests poll workerSocket through WaitUntil. They cover broadcast, reuse of a lost device's slot,
 * the 20-device limit and close followed by reopen. The last test starts the built program as a
 * child process and drives it through stdin and stdout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CM_2408C2R_CS
{
    public class TcpServerTests
    {
        /// <summary>
        /// Polls every 20 ms and fails the test if the condition is not met within 5 seconds.
        /// </summary>
        private static void WaitUntil(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 5000, "timed out");
                Thread.Sleep(20);
            }
        }

        private static TcpClient Connect(string address)
        {
            TcpClient client = new TcpClient(address, 6000);
            // The timeout makes a Read with nothing to receive throw an IOException instead of
            // blocking the test forever.
            client.ReceiveTimeout = 5000;
            return client;
        }

        private static string Read(TcpClient client)
        {
            byte[] buffer = new byte[1500];
            // A single Read returns whatever has arrived. A result of 0 means the peer closed the
            // connection, and the tests check for this as the empty string.
            int n = client.GetStream().Read(buffer, 0, buffer.Length);
            return Encoding.UTF8.GetString(buffer, 0, n);
        }

        private static int Port(TcpClient client)
        {
            // The client's local port equals the remote port the server sees, so the test can
            // match the endpoints that the program prints.
            return ((IPEndPoint)client.Client.LocalEndPoint).Port;
        }

        [Fact]
        public void SendToAllReachesEveryDevice()
        {
            TcpServer server = new TcpServer(IPAddress.Parse("127.0.0.2"));
            server.OpenServer();
            using TcpClient first = Connect("127.0.0.2"), second = Connect("127.0.0.2");
            WaitUntil(() => server.workerSocket.Count == 2);
            // Id -1 sends to every connected socket.
            server.SendToClient(-1, Encoding.UTF8.GetBytes("go"));
            Assert.Equal("go", Read(first));
            Assert.Equal("go", Read(second));
            server.CloseServer();
        }

        [Fact]
        public void NewDeviceTakesTheChannelOfALostOneAndOthersKeepTheirs()
        {
            TcpServer server = new TcpServer(IPAddress.Parse("127.0.0.5"));
            server.OpenServer();
            using TcpClient lost = Connect("127.0.0.5");
            WaitUntil(() => server.workerSocket.Count == 1);
            using TcpClient kept = Connect("127.0.0.5");
            WaitUntil(() => server.workerSocket.Count == 2);
            // A linger time of zero makes Close reset the connection, so the server's socket fails
            // on its next send.
            lost.LingerState = new LingerOption(true, 0);
            lost.Close();
            // This send to slot 0 is what lets the server see the reset, after which Connected
            // turns false.
            server.SendToClient(0, Encoding.UTF8.GetBytes("x"));
            WaitUntil(() => !server.workerSocket[0].Connected);
            using TcpClient next = Connect("127.0.0.5");
            // The new device is expected to take slot 0 instead of being appended, while slot 1
            // still reaches the kept client.
            WaitUntil(() => server.workerSocket[0].Connected);
            server.SendToClient(1, Encoding.UTF8.GetBytes("go"));
            Assert.Equal("go", Read(kept));
            server.CloseServer();
        }

        [Fact]
        public void TwentyFirstDeviceIsNotAdded()
        {
            TcpServer server = new TcpServer(IPAddress.Parse("127.0.0.3"));
            server.OpenServer();
            List<TcpClient> devices = new List<TcpClient>();
            for (int i = 0; i < 21; i++)
                devices.Add(Connect("127.0.0.3"));
            WaitUntil(() => server.workerSocket.Count == 20);
            // Gives a late addition of the 21st device time to show up before the count is checked
            // again.
            Thread.Sleep(300);
            Assert.Equal(20, server.workerSocket.Count);
            // An empty string means the server closed the surplus connection; if it stayed open,
            // the read would time out and throw.
            Assert.Equal("", Read(devices[20]));
            server.CloseServer();
            devices.ForEach(d => d.Dispose());
        }

        [Fact]
        public void CloseDisconnectsDevicesAndOpenAcceptsAgain()
        {
            TcpServer server = new TcpServer(IPAddress.Parse("127.0.0.4"));
            server.OpenServer();
            using TcpClient device = Connect("127.0.0.4");
            WaitUntil(() => server.workerSocket.Count == 1);
            server.CloseServer();
            // Both the empty read and the empty list show that CloseServer dropped the device.
            Assert.Equal("", Read(device));
            Assert.Empty(server.workerSocket);
            server.OpenServer();
            using TcpClient next = Connect("127.0.0.4");
            WaitUntil(() => server.workerSocket.Count == 1);
            server.CloseServer();
        }

        [Fact]
        public void ProgramSendsTypedCommandsAndPrintsReplies()
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "CM_2408C2R_CS.dll 127.0.0.1");
            start.WorkingDirectory = AppContext.BaseDirectory;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            List<string> output = new List<string>();
            using Process program = Process.Start(start);
            // OutputDataReceived fires on another thread, so the list is locked in both places,
            // and a null Data marks the end of the stream.
            program.OutputDataReceived += (sender, e) => { lock (output) if (e.Data != null) output.Add(e.Data); };
            program.BeginOutputReadLine();
            Func<string, bool> printed = text => { lock (output) return output.Exists(l => l.EndsWith(text)); };
            try
            {
                // Waits until the listening endpoint is printed, so the connections do not race
                // the server's start.
                WaitUntil(() => printed("127.0.0.1:6000"));
                using TcpClient first = Connect("127.0.0.1");
                WaitUntil(() => printed(":" + Port(first)));
                using TcpClient second = Connect("127.0.0.1");
                WaitUntil(() => printed(":" + Port(second)));
                program.StandardInput.WriteLine("list");
                WaitUntil(() => printed("0: 127.0.0.1:" + Port(first)) && printed("1: 127.0.0.1:" + Port(second)));

                program.StandardInput.WriteLine("hello");
                Assert.Equal("hello", Read(first));
                // A reply is text followed by one status byte: 0 is expected to print as Success
                // and 128 as Fail, and the length counts all three bytes.
                first.GetStream().Write(new byte[] { (byte)'o', (byte)'k', 0 });
                WaitUntil(() => printed("ok, status:Success, length:3"));
                program.StandardInput.WriteLine("id 1");
                program.StandardInput.WriteLine("world");
                Assert.Equal("world", Read(second));
                second.GetStream().Write(new byte[] { (byte)'n', (byte)'o', 128 });
                WaitUntil(() => printed("no, status:Fail, length:3"));
                // Nothing is left waiting on first, which shows that "world" went only to id 1.
                Assert.Equal(0, first.Available);

                program.StandardInput.WriteLine("id x");
                WaitUntil(() => printed("The input string 'x' was not in a correct format."));
                program.StandardInput.WriteLine("id 5");
                program.StandardInput.WriteLine("lost");
                WaitUntil(() => printed("(Parameter 'index')"));
                // Bad ids are reported without ending the program.
                Assert.False(program.HasExited);

                program.StandardInput.WriteLine("quit");
                // Quit is expected to close every device connection before the process exits.
                Assert.Equal("", Read(first));
                Assert.Equal("", Read(second));
                Assert.True(program.WaitForExit(5000));
            }
            finally
            {
                // If an assertion failed, the child process and its whole process tree are killed.
                if (!program.HasExited)
                    program.Kill(true);
            }
        }
    }
}
