/*
 * Starts the stub program as one dotnet child process serving an HTTP messaging API and a SQL
 * endpoint on two free loopback ports, waits until it reports the API as running, then writes the
 * API address, credentials, agent id and log folder into the static Cnn settings. xUnit builds one
 * instance for the "stubs" collection through StubsCollection and shares it with those tests.
 * Parallel test runs are disabled for the assembly because tests change the static Cnn. Dispose
 * stops the process and removes the temporary log folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using EnterpriseWechatService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EnterpriseWechatService.Tests
{
    /// <summary>
    /// Starts the stand-ins from stubs/ on free loopback ports and points Cnn at them, as a caller's
    /// settings would. Lines that the stand-ins print are kept for Lines.
    /// </summary>
    public sealed class StubHosts : IDisposable
    {
        /// <summary>
        /// Filled from the output event thread and read by Lines, so every access takes a lock on
        /// it.
        /// </summary>
        readonly List<string> Output = new List<string>();
        /// <summary>
        /// A unique temp folder per run keeps log files of separate runs apart; Dispose deletes it.
        /// </summary>
        public readonly string LogFolder = Path.Combine(Path.GetTempPath(), "ews-tests-" + Guid.NewGuid().ToString("N"));
        readonly Process process;

        public StubHosts()
        {
            int apiPort = FreePort(), sqlPort = FreePort();
            // The stub dll and schema paths come from assembly metadata; quoting keeps paths with
            // spaces intact.
            var start = new ProcessStartInfo("dotnet", string.Format("\"{0}\" --api {1} --sql {2} \"{3}\"", Metadata("StubsDll"), apiPort, sqlPort, Metadata("Schema")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            var ready = new ManualResetEventSlim();
            process = Process.Start(start);
            // The handler is attached before BeginOutputReadLine, so no line is read before it can
            // be captured.
            process.OutputDataReceived += (s, e) =>
            {
                // Null Data signals the end of the output stream.
                if (e.Data == null) return;
                lock (Output) Output.Add(e.Data);
                if (e.Data.Contains("messaging API stand-in on")) ready.Set();
            };
            process.BeginOutputReadLine();
            // If the ready line does not appear within 30 seconds the fixture constructor fails,
            // and so does every test in the collection.
            Assert.True(ready.Wait(TimeSpan.FromSeconds(30)), "the stand-ins did not start");

            Cnn.InterfaceUrl = string.Format("http://127.0.0.1:{0}/cgi-bin", apiPort);
            Cnn.corpid = "ww-stub-corp";
            Cnn.corpsecret = "stub-secret";
            Cnn.AgentId = 1000003;
            Cnn.logStr = LogFolder;
            // "host,port" is the SQL Server syntax for a non-default port.
            ConnectionString = string.Format("Data Source=127.0.0.1,{0};Initial Catalog=ERP;User ID=sa;Password=stand-in;", sqlPort);
        }

        /// <summary>
        /// Points at the SQL Server stand-in, which holds the schema of src/EnterpriseWechatService.sql.
        /// </summary>
        public readonly string ConnectionString;

        static string Metadata(string key)
        {
            // First throws if the attribute with that key is absent.
            return typeof(StubHosts).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;
        }

        /// <summary>
        /// Output lines that contain text, waiting a little for the stand-in to print them.
        /// </summary>
        public string[] Lines(string text)
        {
            // Checks up to 21 times with 100 ms sleeps between, about two seconds in all, and
            // returns an empty array if nothing matched.
            for (int i = 0; ; i++)
            {
                string[] found;
                lock (Output) found = Output.Where(l => l.Contains(text)).ToArray();
                if (found.Length > 0 || i == 20) return found;
                Thread.Sleep(100);
            }
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Binding to port 0 lets the operating system pick a free port, which is read back and
            // released.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited, which is
            // ignored.
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.Dispose();
            if (Directory.Exists(LogFolder)) Directory.Delete(LogFolder, true);
        }
    }

    /// <summary>
    /// Ties the collection name used by MessagingApiTests to a single shared StubHosts.
    /// </summary>
    [CollectionDefinition("stubs")]
    public class StubsCollection : ICollectionFixture<StubHosts> { }
}
