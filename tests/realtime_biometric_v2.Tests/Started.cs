/*
 * Test helpers that start the built programs as child processes, gather their console output, and
 * read or change the MySQL database the program writes to. A test first writes the .conf files
 * with Folder and picks ports with FreePort, then starts the device and the program. It waits on
 * their output with WaitFor or WaitForExit, checks rows with Sql, and ends both processes through
 * Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MySql.Data.MySqlClient;

namespace realtime_biometric_v2.Tests
{
    // A built program (realtime_biometric_v2 or the stand-in device) run as a user runs it; ended on Dispose.
    class Started : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        /// <summary>
        /// Runs "dotnet &lt;program&gt;.dll args" from the test output directory, with folder
        /// (where the tests put the .conf files) as the working directory.
        /// </summary>
        public Started(string program, string folder, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            process = Process.Start(info);
            // The handler is attached before BeginOutputReadLine so no line is missed. Lines
            // arrive on another thread, hence the lock. At end of stream e.Data is null and only a
            // line break is appended.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        /// <summary>
        /// Checks every 100 ms, seconds × 10 times (about 30 s by default). It checks once more at
        /// the end so that text arriving during the last sleep still counts.
        /// </summary>
        public bool WaitFor(string text, int seconds = 30)
        {
            for (int i = 0; i < seconds * 10 && !Output.Contains(text); i++)
                Thread.Sleep(100);
            return Output.Contains(text);
        }

        public bool WaitForExit(int seconds = 30)
        {
            if (!process.WaitForExit(seconds * 1000))
                return false;
            process.WaitForExit(); // this overload also waits for the last of the output
            return true;
        }

        public void Dispose()
        {
            // Kill(true) also ends any child processes, and the wait makes sure the process is
            // gone before the test moves on.
            if (!process.HasExited)
                process.Kill(true);
            process.WaitForExit();
        }

        // A folder holding the program's three .conf files.
        public static string Folder(string device, string time, string sql = "localhost;attendance;biometric;secret")
        {
            // Each call makes a new, uniquely named temporary directory, so tests don't share
            // configuration.
            string folder = Directory.CreateTempSubdirectory().FullName;
            // device.conf holds one "name;address;port" line per device, as the tests write it.
            // sql.conf holds "server;database;user;password", matching the connection string Sql
            // uses.
            File.WriteAllText(Path.Combine(folder, "device.conf"), device);
            File.WriteAllText(Path.Combine(folder, "time.conf"), time);
            File.WriteAllText(Path.Combine(folder, "sql.conf"), sql);
            return folder;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. The listener is stopped so that the device
            // process can bind that port itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Runs SQL against the database that .ci/run makes; returns the first column of the first row.
        public static object Sql(string sql, params object[] values)
        {
            using (MySqlConnection connection = new MySqlConnection("SERVER=localhost;DATABASE=attendance;UID=biometric;PASSWORD=secret"))
            {
                connection.Open();
                MySqlCommand command = new MySqlCommand(sql, connection);
                // Values bind in order to @p0, @p1 and so on, as written in the SQL text.
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                // Gives null when the statement returns no rows, as for delete and insert.
                return command.ExecuteScalar();
            }
        }
    }
}
