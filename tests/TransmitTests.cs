using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Xunit;

namespace eTransmitForRevitDB.Tests
{
    public class TransmitTests
    {
        [Fact]
        public void TransmittingIntoOneFolderRepathsWhatWasCopied()
        {
            string dir = Models.NewFolder();
            string output = dir + "/out";
            File.WriteAllText(dir + "/site.dwg", "DWG");
            Models.Write(dir + "/Links/Tower.rvt", "");
            string main = Models.Write(dir + "/Main.rvt", Models.Link(1, "RevitLink", "Links/Tower.rvt", "Relative")
                + Models.Link(2, "CADLink", dir + "/site.dwg") + Models.Link(3, "RevitLink", dir + "/Gone.rvt"));
            Application revitApp = new Application();
            TransmissionGraph graph = Models.Graph(revitApp, main, dir + "/Missing.rvt");
            TransmissionOptions options = new TransmissionOptions(output, Models.LinkTypes);
            options.MultipleOutputDirectories = false;
            graph.ExcludeByType(new TransmissionOptions(output, new List<ExternalFileReferenceType> { ExternalFileReferenceType.RevitLink }));

            bool allMainModels = new eTransmit(revitApp).TransmitFiles(graph, options, new TransmissionCallbackHandler());

            Assert.False(allMainModels);
            Assert.Equal(FileTransmissionStatus.Succeeded, Models.Node(graph, main).GetTransmissionStatus());
            Assert.Equal(TransmissionFailureType.FileNotFound, Models.Node(graph, dir + "/Missing.rvt").TransmissionFailureType);
            Assert.Equal(FileTransmissionStatus.Failed, Models.Node(graph, dir + "/Gone.rvt").GetTransmissionStatus());
            Assert.Equal(new[] { "Main.rvt", "Tower.rvt" }, Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(n => n));
            string copy = output + "/Main.rvt";
            Assert.Equal("true", (string)System.Xml.Linq.XDocument.Load(copy).Root.Attribute("Transmitted"));
            Assert.Equal(("Tower.rvt", "Relative", "Loaded"), Models.LinkOf(copy, 1));
            Assert.Equal((dir + "/site.dwg", "Absolute", "Unloaded"), Models.LinkOf(copy, 2));
            Assert.Equal((dir + "/Gone.rvt", "Absolute", "Unloaded"), Models.LinkOf(copy, 3));
        }

        [Fact]
        public void TransmittingIntoOneFolderPerMainModelCopiesEachTree()
        {
            string dir = Models.NewFolder();
            string output = dir + "/out";
            string link = Models.Write(dir + "/Links/Shared.rvt", "");
            string first = Models.Write(dir + "/First.rvt", Models.Link(1, "RevitLink", link));
            string second = Models.Write(dir + "/Second.rvt", Models.Link(1, "RevitLink", link));
            Application revitApp = new Application();
            TransmissionGraph graph = Models.Graph(revitApp, first, second);

            Assert.True(new eTransmit(revitApp).TransmitFiles(graph, new TransmissionOptions(output, Models.LinkTypes), new TransmissionCallbackHandler()));

            Assert.Equal(new[] { "First.rvt", "Shared.rvt" }, Directory.GetFiles(output + "/First").Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(new[] { "Second.rvt", "Shared.rvt" }, Directory.GetFiles(output + "/Second").Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(("Shared.rvt", "Relative", "Loaded"), Models.LinkOf(output + "/Second/Second.rvt", 1));
        }
    }
}
