/*
 * Builds transmission graphs from XML models written to a temporary folder, then checks the
 * graph's contents. The tests cover which nodes the graph holds, which extra files it collects,
 * how trimming by type and then by parents changes included counts and sizes, and that a cancel
 * stops the build early. Each test writes its own models through Models, builds the graph with
 * eTransmit.CreateTransmissionGraph, and looks nodes up by their user-visible path.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Xunit;

namespace eTransmitForRevitDB.Tests
{
    public class GraphTests
    {
        [Fact]
        public void BuildingTheGraphFollowsEveryLinkOnce()
        {
            string dir = Models.NewFolder();
            string shared = dir + "/shared.dwg";
            // Tower's link to Core.rvt is relative to Tower's own folder, so it resolves to
            // Links/Core.rvt; shared.dwg is linked from both Main and Tower; Gone.rvt is never
            // written.
            Models.Write(dir + "/Links/Tower.rvt", Models.Link(1, "RevitLink", "Core.rvt", "Relative") + Models.Link(2, "CADLink", shared));
            Models.Write(dir + "/Links/Core.rvt", "");
            File.WriteAllText(shared, "DWG");
            string main = Models.Write(dir + "/Main.rvt", Models.Link(1, "RevitLink", "Links/Tower.rvt", "Relative")
                + Models.Link(2, "CADLink", shared) + Models.Link(3, "RevitLink", dir + "/Gone.rvt"));
            var added = new List<(object Sender, string Path)>();
            // The lock guards the list in case the event is raised from more than one thread.
            FileAddedHandler record = (sender, e) => { lock (added) { added.Add((sender, e.File.GetLongName())); } };
            eTransmit.FileAdded += record;
            TransmissionGraph graph;
            try
            {
                graph = Models.Graph(new Application(), main);
            }
            finally
            {
                // FileAdded is a static event, so the handler is removed even if the build throws;
                // otherwise it would stay attached and record files from later builds.
                eTransmit.FileAdded -= record;
            }

            // Five nodes: Main, Tower, Core, Gone (kept as a node though its file is missing), and
            // the shared drawing counted once although two models link it.
            Assert.Equal(5, graph.Count);
            Assert.NotNull(Models.Node(graph, dir + "/Links/Core.rvt"));
            Assert.Equal(2, graph.GetParents(Models.Node(graph, shared)).Count);
            Assert.Equal(InspectionFailureType.FileNotFound, Models.Node(graph, dir + "/Gone.rvt").InspectionFailureType);
            string[] expected = { dir + "/Links/Tower.rvt", shared, dir + "/Gone.rvt", dir + "/Links/Core.rvt" };
            // The test expects one event per file reached through a link and none for the main
            // model. Only events whose sender is this graph are counted, and both sides are sorted
            // because the order of events is not asserted.
            Assert.Equal(expected.OrderBy(p => p), added.Where(a => a.Sender == graph).Select(a => a.Path).OrderBy(p => p));
        }

        [Fact]
        public void AnIfcModelBringsItsOriginalAndReports()
        {
            string dir = Models.NewFolder();
            // The model's name ends in .ifc.rvt. No .ifc file is written, yet the expected list
            // holds its path.
            string main = Models.Write(dir + "/Hall.ifc.rvt", "");
            Directory.CreateDirectory(dir + "/Hall.ifc_Reports");
            // Only the pages ending in .htm or .html, in any letter case, are expected back;
            // notes.txt is not.
            foreach (string page in new[] { "a.htm", "b.HTML", "notes.txt" })
            {
                File.WriteAllText(dir + "/Hall.ifc_Reports/" + page, "report");
            }
            IList<string> additionalFiles = new List<string>();

            Models.Graph(new Application(), new TransmissionCallbackHandler(), ref additionalFiles, main);

            string[] expected = { dir + "/Hall.ifc", dir + "/Hall.ifc_Reports/a.htm", dir + "/Hall.ifc_Reports/b.HTML" };
            // Ordinal sorting keeps the expected order independent of culture; Hall.ifc sorts
            // before Hall.ifc_Reports because it is a prefix of it.
            Assert.Equal(expected, additionalFiles.OrderBy(p => p, System.StringComparer.Ordinal));
        }

        [Fact]
        public void TrimmingExcludesByTypeThenTheOrphansAndCountsSharedLinksPerMainModel()
        {
            string dir = Models.NewFolder();
            // The sizes 5 and 3 are distinct so each drawing can be told apart in the sums below.
            File.WriteAllText(dir + "/under.dwg", "12345");
            File.WriteAllText(dir + "/site.dwg", "123");
            string link = Models.Write(dir + "/Link.rvt", Models.Link(1, "CADLink", dir + "/under.dwg"));
            string first = Models.Write(dir + "/First.rvt", Models.Link(1, "RevitLink", link) + Models.Link(2, "CADLink", dir + "/site.dwg"));
            string second = Models.Write(dir + "/Second.rvt", Models.Link(1, "RevitLink", link));
            TransmissionGraph graph = Models.Graph(new Application(), first, second);
            long sizeOf(string path) => new FileInfo(path).Length;
            long mains = sizeOf(first) + sizeOf(second);

            // Each file counts once: both main models, Link.rvt, under.dwg (5) and site.dwg (3).
            Assert.Equal(mains + sizeOf(link) + 5 + 3, graph.GetTotalIncludedFileSize());
            // With multiplicity, a file is counted once per main model that reaches it. Link.rvt
            // and under.dwg are reached from First and Second, so they count twice; site.dwg only
            // from First.
            Assert.Equal(mains + 2 * sizeOf(link) + 2 * 5 + 3, graph.GetTotalIncludedFileSizeWithMultiplicity());

            // The list names the types to keep. Link.rvt, a RevitLink, is expected to be
            // ExcludedByType, while site.dwg, a CADLink, stays NotTried.
            graph.ExcludeByType(new TransmissionOptions("", new List<ExternalFileReferenceType> { ExternalFileReferenceType.CADLink }));
            // This runs after the type exclusion so that under.dwg, whose only parent Link.rvt is
            // now excluded, is found parentless.
            graph.ExcludeParentlessFiles();

            Assert.Equal(FileTransmissionStatus.ExcludedByType, Models.Node(graph, link).GetTransmissionStatus());
            Assert.Equal(FileTransmissionStatus.ExcludedByParents, Models.Node(graph, dir + "/under.dwg").GetTransmissionStatus());
            Assert.Equal(FileTransmissionStatus.NotTried, Models.Node(graph, dir + "/site.dwg").GetTransmissionStatus());
            // Three files stay included: First, Second and site.dwg, with sizes adding up to the
            // two main models plus 3.
            Assert.Equal(3, graph.GetIncludedFileCount());
            Assert.Equal(mains + 3, graph.GetTotalIncludedFileSize());
        }

        /// <summary>
        /// Cancels at the first question only.
        /// </summary>
        private class CancelOnceHandler : TransmissionCallbackHandler
        {
            private int m_questions;

            public override bool CancelOperation()
            {
                // The pre-increment makes the first call return true and every later call false.
                return ++m_questions == 1;
            }
        }

        [Fact]
        public void ACancelEndsTheBuildBeforeTheNextMainModel()
        {
            string dir = Models.NewFolder();
            File.WriteAllText(dir + "/site.dwg", "DWG");
            string first = Models.Write(dir + "/First.rvt", Models.Link(1, "CADLink", dir + "/site.dwg"));
            string second = Models.Write(dir + "/Second.rvt", Models.Link(1, "CADLink", dir + "/site.dwg"));
            IList<string> additionalFiles = new List<string>();

            TransmissionGraph graph = Models.Graph(new Application(), new CancelOnceHandler(), ref additionalFiles, first, second);

            // A full build would give three nodes, First, Second and the shared site.dwg. Two are
            // expected here, so the single cancel is enough to stop the build.
            Assert.Equal(2, graph.Count);
        }
    }
}
