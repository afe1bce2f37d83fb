/*
 * Runs the built program as its own dotnet process with a fresh folder as TMPDIR and checks the
 * TormeZa.txt settings in that folder. One test waits for the defaults, kills the program, checks
 * them, rewrites the file with a free port and expects an answer on that port; the other sets
 * SaveLog to True and looks for the Event Log line on standard output.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace TormeZa.Tests
{
    // The program started in its own process, since its settings are read once a process.
    public class ProgramTests
    {
        [Fact]
        public void StartCreatesDefaultSettingsThenUsesThePortOfThePresentFile()
        {
            string folder = Server.NewTempFolder();
            string settings = folder + "TormeZa.txt";
            using (Process program = Server.RunProgram(folder))
            {
                // Up to 200 waits of 100 ms, until the file splits on '\n' into more than three
                // parts: the three default lines each end in '\n', which gives four parts.
                for (int i = 0; i < 200 && !(File.Exists(settings) && File.ReadAllText(settings).Split('\n').Length > 3); i++)
                    Thread.Sleep(100);
                program.Kill();
            }
            Assert.Equal("Port(TCP):1961\nSaveLog:False\nKeepAliveInterval(Seconds):10\n", File.ReadAllText(settings));

            int port = Server.FreePort();
            File.WriteAllText(settings, Server.Settings(port, false));
            Serve(folder, port);
        }

        [Fact]
        public void SaveLogSendsEntriesToTheEventLog()
        {
            string folder = Server.NewTempFolder();
            int port = Server.FreePort();
            File.WriteAllText(folder + "TormeZa.txt", Server.Settings(port, true));
            Assert.Contains("TormeZa Warning: Waiting for connections...", Serve(folder, port));
        }

        // Runs the program until it answers on this port, and returns what it wrote.
        private static string Serve(string folder, int port)
        {
            using (Process program = Server.RunProgram(folder))
            {
                try
                {
                    Server.WaitFor(port);
                }
                finally
                {
                    program.Kill();
                }
                // ReadToEnd waits for the output to close, so it comes only after Kill.
                return program.StandardOutput.ReadToEnd();
            }
        }
    }
}
