// Stand-in for a fingerprint time clock on the network, which can't be had here.
// device PORT LOGFILE: listens on 127.0.0.1:PORT. LOGFILE holds one punch a line, "enroll;yyyy-MM-dd HH:mm:ss";
// a punch is made by appending a line to it. One command per connection:
// LOG answers every line of the file, then an empty line, and closes;
// REG sends each line appended to the file from then on, until the client goes away.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace device
{
    class Program
    {
        static string logFile;

        static void Main(string[] args)
        {
            int port = Convert.ToInt32(args[0]);
            logFile = args[1];

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Device listening on 127.0.0.1:{0}", port);
            while (true)
            {
                Thread th = new Thread(Serve);
                th.IsBackground = true;
                th.Start(listener.AcceptTcpClient());
            }
        }

        static void Serve(Object param)
        {
            using (TcpClient client = (TcpClient)param)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    StreamWriter writer = new StreamWriter(stream) { AutoFlush = true };
                    string command = new StreamReader(stream).ReadLine();

                    if (command == "LOG")
                    {
                        foreach (string line in File.ReadAllLines(logFile))
                        {
                            writer.WriteLine(line);
                        }
                        writer.WriteLine();
                    }
                    else if (command == "REG")
                    {
                        long offset = new FileInfo(logFile).Length;
                        // Poll waits up to 200 ms; it is readable with nothing to read once the client has gone.
                        while (!(client.Client.Poll(200000, SelectMode.SelectRead) && client.Available == 0))
                        {
                            using (FileStream file = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                byte[] added = new byte[file.Length - offset];
                                file.Seek(offset, SeekOrigin.Begin);
                                file.ReadExactly(added);
                                int end = Array.LastIndexOf(added, (byte)'\n') + 1;
                                stream.Write(added, 0, end);
                                offset += end;
                            }
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
