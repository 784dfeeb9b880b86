/*
 * Checks a model reached through RSN server paths, twice. First no admin service runs: the graph
 * still finds Main, Tower and Gone but sizes them as zero. Then the ServerAdmin program runs over
 * the same root folder: sizes come from its folder listing, and a transmit copies the models out
 * and repaths the link.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Autodesk.Revit.ApplicationServices;
using Xunit;

namespace eTransmitForRevitDB.Tests
{
    public class ServerTests
    {
        [Fact]
        public void AServerModelIsSizedByTheAdminServiceAndCopied()
        {
            string root = Models.NewFolder();
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Port 0 asks the system for a free port, which is then released so the ServerAdmin
            // process can listen on it.
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string mainPath = "RSN://localhost:" + port + "/Proj/Main.rvt";
            string towerPath = "RSN://localhost:" + port + "/Proj/Tower.rvt";
            string tower = Models.Write(root + "/Proj/Tower.rvt", "");
            string gonePath = "RSN://localhost:" + port + "/Proj/Gone.rvt";
            string main = Models.Write(root + "/Proj/Main.rvt", Models.Link(1, "RevitLink", towerPath, "Server") + Models.Link(2, "RevitLink", gonePath, "Server"));
            // The variable points at the same root folder later given to ServerAdmin, under which
            // Proj holds the models behind the RSN paths.
            Environment.SetEnvironmentVariable("REVIT_SERVER_ROOT", root);
            Application revitApp = new Application();

            TransmissionGraph unsized = Models.Graph(revitApp, mainPath);
            Assert.Equal(3, unsized.Count);
            // With nothing listening on the port, no size can be read, so the total is zero.
            Assert.Equal(0, unsized.GetTotalIncludedFileSize());

            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ServerAdmin.dll"));
            start.ArgumentList.Add(root);
            start.ArgumentList.Add(port.ToString());
            using Process server = Process.Start(start);
            try
            {
                // Reading the first output line waits until the server has started listening, so
                // the graph's size requests do not race its startup.
                Assert.StartsWith("listening", server.StandardOutput.ReadLine());
                TransmissionGraph graph = Models.Graph(revitApp, mainPath);

                // Expected sizes are the on-disk lengths, which the admin listing reports as
                // ModelSize.
                Assert.Equal(new FileInfo(main).Length, Models.Node(graph, mainPath).Size);
                Assert.Equal(new FileInfo(tower).Length, Models.Node(graph, towerPath).Size);
                Assert.True(new eTransmit(revitApp).TransmitFiles(graph, new TransmissionOptions(root + "/out", Models.LinkTypes), new TransmissionCallbackHandler()));
                Assert.True(File.Exists(root + "/out/Main/Tower.rvt"));
                // Gone.rvt is never written. For a server path it is expected to fail as
                // RevitServerError, not FileNotFound, both when inspected and when transmitted.
                Assert.Equal(InspectionFailureType.RevitServerError, Models.Node(graph, gonePath).InspectionFailureType);
                Assert.Equal(TransmissionFailureType.RevitServerError, Models.Node(graph, gonePath).TransmissionFailureType);
                // With the default folder per main model, the copied link becomes Tower.rvt next
                // to Main.rvt.
                Assert.Equal(("Tower.rvt", "Relative", "Loaded"), Models.LinkOf(root + "/out/Main/Main.rvt", 1));
            }
            finally
            {
                // Killing the server in the finally block keeps the process from outliving a
                // failed assertion; the using then disposes it.
                server.Kill();
            }
        }
    }
}
