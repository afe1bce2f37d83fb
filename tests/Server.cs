/*
 * Port's initializer starts one server inside the test process: Start writes settings with a free
 * port to a fresh folder, makes that folder TMPDIR, runs Program.Main on a background thread and
 * polls with WaitFor. Each Send opens a new connection, writes one ASCII command and reads until
 * the server closes the connection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TormeZa.Tests
{
    // Starts the server once in this process, as Program does, with its own settings file in its own temp folder.
    public static class Server
    {
        public static readonly int Port = Start();

        public static string NewTempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "tormeza-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Ends with a separator, so callers can append "TormeZa.txt" directly.
            return folder + Path.DirectorySeparatorChar;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port; stopping the listener frees that port
            // for the server.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string Settings(int port, bool saveLog)
        {
            // Settings(1961, false) gives the same text that the program writes as its defaults;
            // the bool prints as False or True.
            return "Port(TCP):" + port + "\nSaveLog:" + saveLog + "\nKeepAliveInterval(Seconds):10\n";
        }

        private static int Start()
        {
            string folder = NewTempFolder();
            int port = FreePort();
            File.WriteAllText(folder + "TormeZa.txt", Settings(port, false));
            // Set before Main starts, so the in-process server sees this folder as its temp
            // folder.
            Environment.SetEnvironmentVariable("TMPDIR", folder);
            // Marked as background, so the server thread, which is never joined, does not keep the
            // test run alive.
            new Thread(() => Program.Main(new string[0])) { IsBackground = true }.Start();
            WaitFor(port);
            return port;
        }

        // Runs the program in its own process, with this temp folder.
        public static Process RunProgram(string folder)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", typeof(Program).Assembly.Location);
            start.Environment["TMPDIR"] = folder;
            start.RedirectStandardOutput = true;
            return Process.Start(start);
        }

        // Sends OAD until the server on this port answers, for at most 20 seconds.
        public static void WaitFor(int port)
        {
            for (int i = 0; i < 200; i++)
            {
                try
                {
                    // A refused connection throws SocketException and is retried; an answer other
                    // than 1/ is retried too.
                    if (Send("OAD", port) == "1/") return;
                }
                catch (SocketException)
                {
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("no server on port " + port);
        }

        public static string Send(string command)
        {
            return Send(command, Port);
        }

        public static string Send(string command, int port)
        {
            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, port);
                NetworkStream stream = client.GetStream();
                byte[] bytes = Encoding.ASCII.GetBytes(command);
                stream.Write(bytes, 0, bytes.Length);
                return new StreamReader(stream, Encoding.ASCII).ReadToEnd();
            }
        }
    }
}
