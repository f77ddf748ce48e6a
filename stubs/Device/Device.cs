// A stand-in for the device: it connects to the server at ADDRESS:6000, prints each command
// it receives and answers it with the same bytes followed by one status byte (128 = Fail).
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace CM_2408C2R_CS
{
    public class Device
    {
        public static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "127.0.0.1";
            byte status = args.Length > 1 ? byte.Parse(args[1]) : (byte)0;
            try
            {
                using TcpClient client = new TcpClient(address, 6000);
                NetworkStream stream = client.GetStream();
                byte[] buffer = new byte[1500];
                int n;
                Console.WriteLine("Connected to {0}:6000", address);
                while ((n = stream.Read(buffer, 0, buffer.Length - 1)) > 0)
                {
                    Console.WriteLine("Received:{0}", Encoding.UTF8.GetString(buffer, 0, n));
                    buffer[n] = status;
                    stream.Write(buffer, 0, n + 1);
                }
            }
            catch (SocketException e)
            {
                Console.WriteLine(e.Message);
            }
            catch (IOException e)
            {
                Console.WriteLine(e.Message);
            }
            Console.WriteLine("Disconnected");
        }
    }
}
