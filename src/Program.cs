/*
 * Runs a console front end over a TcpServer that listens on the address given as the first
 * argument, or on the TcpServer default. Each stdin line is a command: "id N" picks the target,
 * "list" prints connected sockets, "close" and "open" stop and restart the server, and "quit" or
 * end of input closes it and exits. Any other line is sent as UTF-8 bytes to the current target.
 */
using System;
using System.Net;
using System.Text;

namespace CM_2408C2R_CS
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // A malformed address makes IPAddress.Parse throw here, and nothing catches it.
            TcpServer server = args.Length > 0 ? new TcpServer(IPAddress.Parse(args[0])) : new TcpServer();
            server.OpenServer();
            string line;
            // ReadLine returns null once stdin is closed, so the loop ends as it does on "quit"
            // and CloseServer still runs.
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                if (line.StartsWith("id "))
                {
                    try
                    {
                        // Substring(3) keeps everything after "id ", so "id 1" gives 1; with "id
                        // x" the message is printed and CurrentID keeps its value.
                        server.CurrentID = int.Parse(line.Substring(3));
                    }
                    catch (FormatException e)
                    {
                        Console.WriteLine(e.Message);
                    }
                    catch (OverflowException e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
                else if (line == "list")
                {
                    // The printed index is the number that "id" expects.
                    for (int i = 0; i < server.workerSocket.Count; i++)
                        Console.WriteLine("{0}: {1}", i, server.workerSocket[i].RemoteEndPoint);
                }
                else if (line == "close")
                    server.CloseServer();
                else if (line == "open")
                    server.OpenServer();
                else
                {
                    try
                    {
                        // With two devices, "id 5" makes this throw; the message is printed and
                        // the loop goes on.
                        server.SendToClient(server.CurrentID, Encoding.UTF8.GetBytes(line));
                    }
                    catch (ArgumentOutOfRangeException e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
            }
            server.CloseServer();
        }
    }
}
