/*
 * Runs eTransmit.TransmitFiles on graphs built from temporary models and checks statuses, copied
 * files and rewritten links. Output goes into one folder or a folder per main model. A copied link
 * is expected to become relative and Loaded; a link not copied keeps its path and becomes
 * Unloaded. The tests also cover how a callback's answer to a failure steers the remaining files,
 * the guard on Included after a transmit, and how leaving a file out drops what only it links.
 */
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
            // Missing.rvt is a main model that is never written.
            TransmissionGraph graph = Models.Graph(revitApp, main, dir + "/Missing.rvt");
            TransmissionOptions options = new TransmissionOptions(output, Models.LinkTypes);
            options.MultipleOutputDirectories = false;
            // The exclusion uses its own options listing only RevitLink, so site.dwg is excluded
            // by type. The options given to TransmitFiles list all types, yet site.dwg is still
            // expected to stay out.
            graph.ExcludeByType(new TransmissionOptions(output, new List<ExternalFileReferenceType> { ExternalFileReferenceType.RevitLink }));

            bool allMainModels = new eTransmit(revitApp).TransmitFiles(graph, options, new TransmissionCallbackHandler());

            // False because not every main model was transmitted: Missing.rvt fails with
            // FileNotFound while Main succeeds.
            Assert.False(allMainModels);
            Assert.Equal(FileTransmissionStatus.Succeeded, Models.Node(graph, main).GetTransmissionStatus());
            Assert.Equal(TransmissionFailureType.FileNotFound, Models.Node(graph, dir + "/Missing.rvt").TransmissionFailureType);
            Assert.Equal(FileTransmissionStatus.Failed, Models.Node(graph, dir + "/Gone.rvt").GetTransmissionStatus());
            // With a single output folder, Tower leaves its Links subfolder and sits beside Main;
            // neither the excluded drawing nor the missing link is copied.
            Assert.Equal(new[] { "Main.rvt", "Tower.rvt" }, Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(n => n));
            string copy = output + "/Main.rvt";
            Assert.Equal("true", (string)System.Xml.Linq.XDocument.Load(copy).Root.Attribute("Transmitted"));
            // The relative link is rewritten to the copy's new place beside Main.
            Assert.Equal(("Tower.rvt", "Relative", "Loaded"), Models.LinkOf(copy, 1));
            // The drawing was not copied, so its link keeps the absolute path and is set to
            // Unloaded.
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
            // Both main models link the same Shared.rvt.
            TransmissionGraph graph = Models.Graph(revitApp, first, second);

            Assert.True(new eTransmit(revitApp).TransmitFiles(graph, new TransmissionOptions(output, Models.LinkTypes), new TransmissionCallbackHandler()));

            // Each main model gets a folder named after it without the extension, holding its own
            // copy of the shared link.
            Assert.Equal(new[] { "First.rvt", "Shared.rvt" }, Directory.GetFiles(output + "/First").Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(new[] { "Second.rvt", "Shared.rvt" }, Directory.GetFiles(output + "/Second").Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(("Shared.rvt", "Relative", "Loaded"), Models.LinkOf(output + "/Second/Second.rvt", 1));
        }

        [Theory]
        [InlineData(true, "/out/Main")]
        [InlineData(false, "/out")]
        public void ASecondLinkWithTheSameShortNameKeepsItsOwnPathUnloaded(bool multipleOutputDirectories, string output)
        {
            string dir = Models.NewFolder();
            string first = Models.Write(dir + "/a/Door.rvt", "");
            // Two different links share the short name Door.rvt, and one output folder cannot hold
            // both.
            string second = Models.Write(dir + "/b/Door.rvt", "");
            string main = Models.Write(dir + "/Main.rvt", Models.Link(1, "RevitLink", first) + Models.Link(2, "RevitLink", second));
            Application revitApp = new Application();
            TransmissionGraph graph = Models.Graph(revitApp, main);

            TransmissionOptions options = new TransmissionOptions(dir + "/out", Models.LinkTypes) { MultipleOutputDirectories = multipleOutputDirectories };

            new eTransmit(revitApp).TransmitFiles(graph, options, new TransmissionCallbackHandler());

            // In both modes the first link is copied and repathed; the second keeps its absolute
            // path and is unloaded.
            Assert.Equal(("Door.rvt", "Relative", "Loaded"), Models.LinkOf(dir + output + "/Main.rvt", 1));
            Assert.Equal((second, "Absolute", "Unloaded"), Models.LinkOf(dir + output + "/Main.rvt", 2));
        }

        /// <summary>
        /// Answers each failure with the given result, writing the missing file before a retry.
        /// </summary>
        private class AnsweringHandler : TransmissionCallbackHandler
        {
            internal ErrorHandlerResult Answer;
            /// <summary>
            /// Counts calls; only the first call returns Answer, later ones skip.
            /// </summary>
            internal int Failures;
            /// <summary>
            /// Set when PostTransmitPackage runs, which the test expects even after an abort.
            /// </summary>
            internal bool PackageDone;

            public override ErrorHandlerResult HandleTransmissionError(ref AReferencedFile file, ref TransmissionGraph graph)
            {
                Failures++;
                if (Answer == ErrorHandlerResult.RetryThisFile)
                {
                    // On a retry, the missing file is written first so the second attempt finds
                    // it.
                    File.WriteAllText(file.GetLongName(), "DWG");
                }
                return Failures == 1 ? Answer : ErrorHandlerResult.SkipThisFile;
            }

            public override void PostTransmitPackage(TransmissionGraph graph, TransmissionOptions options)
            {
                PackageDone = true;
            }
        }

        [Theory]
        [InlineData(ErrorHandlerResult.SkipThisFile, FileTransmissionStatus.Failed, FileTransmissionStatus.Succeeded)]
        [InlineData(ErrorHandlerResult.RetryThisFile, FileTransmissionStatus.Succeeded, FileTransmissionStatus.Succeeded)]
        [InlineData(ErrorHandlerResult.AbortRemainingFiles, FileTransmissionStatus.Failed, FileTransmissionStatus.NotTried)]
        public void TheErrorHandlerDecidesWhatFollowsAFailure(ErrorHandlerResult answer, FileTransmissionStatus failing, FileTransmissionStatus next)
        {
            string dir = Models.NewFolder();
            File.WriteAllText(dir + "/site.dwg", "DWG");
            // late.dwg does not exist and is linked before site.dwg. The abort case expects
            // site.dwg NotTried, which relies on late.dwg being tried first.
            string main = Models.Write(dir + "/Main.rvt", Models.Link(1, "CADLink", dir + "/late.dwg") + Models.Link(2, "CADLink", dir + "/site.dwg"));
            Application revitApp = new Application();
            TransmissionGraph graph = Models.Graph(revitApp, main);
            AnsweringHandler handler = new AnsweringHandler { Answer = answer };

            // True in every case because the main model itself is transmitted; the outcome of the
            // failing drawing does not change that.
            Assert.True(new eTransmit(revitApp).TransmitFiles(graph, new TransmissionOptions(dir + "/out", Models.LinkTypes), handler));

            // The handler is asked once, including in the retry case, where the second attempt
            // succeeds.
            Assert.Equal(1, handler.Failures);
            Assert.True(handler.PackageDone);
            Assert.Equal(failing, Models.Node(graph, dir + "/late.dwg").GetTransmissionStatus());
            Assert.Equal(next, Models.Node(graph, dir + "/site.dwg").GetTransmissionStatus());
        }

        [Fact]
        public void OnlyUnincludingATransmittedFileIsRefused()
        {
            string dir = Models.NewFolder();
            File.WriteAllText(dir + "/site.dwg", "DWG");
            string main = Models.Write(dir + "/Main.rvt", Models.Link(1, "CADLink", dir + "/site.dwg"));
            Application revitApp = new Application();
            TransmissionGraph graph = Models.Graph(revitApp, main);
            new eTransmit(revitApp).TransmitFiles(graph, new TransmissionOptions(dir + "/out", Models.LinkTypes), new TransmissionCallbackHandler());
            AReferencedFile site = Models.Node(graph, dir + "/site.dwg");

            // After a transmit, setting Included to true is accepted, but setting it to false
            // throws.
            site.Included = true;
            Assert.Throws<System.InvalidOperationException>(() => site.Included = false);
        }

        [Fact]
        public void AnUnincludedFileAndWhatOnlyItLinksAreLeftOut()
        {
            string dir = Models.NewFolder();
            Directory.CreateDirectory(dir + "/site");
            File.WriteAllText(dir + "/site/keys.txt", "keys");
            Models.Write(dir + "/a/Links/Core.rvt", "");
            Models.Write(dir + "/a/Links/Tower.rvt", Models.Link(1, "KeynoteTable", dir + "/site/keys.txt") + Models.Link(2, "RevitLink", "Core.rvt", "Relative"));
            string main = Models.Write(dir + "/a/Main.rvt", Models.Link(1, "RevitLink", "Links/Tower.rvt", "Relative"));
            Application revitApp = new Application();
            TransmissionGraph graph = Models.Graph(revitApp, main);

            // Tower is left out by hand. The next call then drops what only Tower links: its
            // keynote table and Core.rvt.
            Models.Node(graph, dir + "/a/Links/Tower.rvt").Included = false;
            graph.ExcludeParentlessFiles();
            new eTransmit(revitApp).TransmitFiles(graph, new TransmissionOptions(dir + "/out", Models.LinkTypes), new TransmissionCallbackHandler());

            Assert.Equal(1, graph.GetIncludedFileCount());
            // A file left out by hand stays NotTried rather than getting an excluded status.
            Assert.Equal(FileTransmissionStatus.NotTried, Models.Node(graph, dir + "/a/Links/Tower.rvt").GetTransmissionStatus());
            Assert.Equal(FileTransmissionStatus.ExcludedByParents, Models.Node(graph, dir + "/site/keys.txt").GetTransmissionStatus());
            Assert.Equal(FileTransmissionStatus.ExcludedByParents, Models.Node(graph, dir + "/a/Links/Core.rvt").GetTransmissionStatus());
            // Only the main model is copied, since it is the one file still included.
            Assert.Equal(new[] { "Main.rvt" }, Directory.GetFiles(dir + "/out/Main").Select(Path.GetFileName));
            // Tower was not copied, so the link keeps its original relative text and is set to
            // Unloaded.
            Assert.Equal(("Links/Tower.rvt", "Relative", "Unloaded"), Models.LinkOf(dir + "/out/Main/Main.rvt", 1));
        }
    }
}
