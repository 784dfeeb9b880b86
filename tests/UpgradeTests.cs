/*
 * Tests for open-and-upgrade during transmission. Each test writes a main model from XML element
 * entries and transmits it through Upgrade, which returns the graph and the upgraded copy.
 * Assertions then compare the copy's element ids, worksharing flag, recorded failures or the main
 * model's status with what the chosen options should produce. Failure entries in a model are tied
 * to deleting a given element id. The last test calls getViewsOnSheets directly on an opened
 * document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Xunit;

namespace eTransmitForRevitDB.Tests
{
    public class UpgradeTests
    {
        /// <summary>
        /// Shared model: worksets, views, a dependent view placed through a viewport, a template, a
        /// sheet, and a schedule placed on a sheet. Element ids run 1 to 9, then 13 and 14.
        /// </summary>
        private const string Views = "<Workset Id=\"1\" Name=\"Interior\"/>"
            + "<Element Id=\"1\" Class=\"View\" Name=\"Level 1\" ViewType=\"FloorPlan\" Workset=\"1\"/>"
            + "<Element Id=\"2\" Class=\"View\" Name=\"Level 1 - Part A\" ViewType=\"FloorPlan\" PrimaryViewId=\"1\"/>"
            + "<Element Id=\"3\" Class=\"View\" Name=\"Plan template\" ViewType=\"FloorPlan\" Template=\"true\"/>"
            + "<Element Id=\"4\" Class=\"ViewSheet\" Name=\"A101\" Workset=\"1\"/>"
            + "<Element Id=\"5\" Class=\"Viewport\" ViewId=\"2\"/>"
            + "<Element Id=\"6\" Class=\"View\" Name=\"Doors\" ViewType=\"Schedule\"/>"
            + "<Element Id=\"7\" Class=\"ScheduleSheetInstance\" ScheduleId=\"6\"/>"
            + "<Element Id=\"8\" Class=\"ViewFamilyType\" Name=\"Drafting\" ViewFamily=\"Drafting\"/>"
            + "<Element Id=\"9\" Class=\"TextNoteType\" Name=\"2.5mm\"/>"
            + "<Element Id=\"13\" Class=\"View\" Name=\"Level 2\" ViewType=\"FloorPlan\"/>"
            + "<Element Id=\"14\" Class=\"View\" Name=\"Section A\" ViewType=\"Section\"/>";

        /// <summary>
        /// Purge chain: family 10 is used by symbol 11, and material 12 is marked non-deletable.
        /// </summary>
        private const string Chain = "<Element Id=\"10\" Class=\"Family\" Name=\"Door\" UsedBy=\"11\"/>"
            + "<Element Id=\"11\" Class=\"Symbol\" Name=\"Door 900\"/>"
            + "<Element Id=\"12\" Class=\"Material\" Name=\"Glass\" NonDeletable=\"true\"/>";

        /// <summary>
        /// Adds a second symbol, 15, to the chain.
        /// </summary>
        private const string Content = Chain + "<Element Id=\"15\" Class=\"Symbol\" Name=\"Door 1000\"/>";

        /// <summary>
        /// Transmits one main model with open-and-upgrade on; returns the graph and the copy.
        /// </summary>
        internal static (TransmissionGraph Graph, string Copy) Upgrade(string entries, bool workshared,
            Action<TransmissionOptions> choose, Action<Application, string> host = null)
        {
            // The host callback runs after options are set and before TransmitFiles, so event
            // handlers attached to revitApp see the whole transmission. The copy is expected at
            // out/Main/Main.rvt.
            string dir = Models.NewFolder();
            string main = Models.Write(dir + "/Main.rvt", entries, workshared);
            Application revitApp = new Application();
            TransmissionGraph graph = Models.Graph(revitApp, main);
            TransmissionOptions options = new TransmissionOptions(dir + "/out", Models.LinkTypes);
            options.OpenAndUpgrade = true;
            choose(options);
            eTransmit transmitter = new eTransmit(revitApp);
            host?.Invoke(revitApp, dir + "/out");
            transmitter.TransmitFiles(graph, options, new TransmissionCallbackHandler());
            return (graph, Path.Combine(dir + "/out", "Main", "Main.rvt"));
        }

        /// <summary>
        /// The sorted element ids of a model file, or of entries when they are given.
        /// </summary>
        internal static IEnumerable<int> Ids(string copy, string entries = null)
        {
            // Only Element nodes are read, so Workset and Failure entries never show up in the
            // ids. For example, Ids(null, Views) gives 1–9, 13, 14.
            XElement model = entries == null ? XDocument.Load(copy).Root : XElement.Parse("<Model>" + entries + "</Model>");
            return model.Elements("Element").Select(e => (int)e.Attribute("Id")).OrderBy(id => id).ToArray();
        }

        /// <summary>
        /// Floor plans are excluded in every case. SelectTypes deletes only Level 2 (13).
        /// OnlyViewsOnSheets also deletes Section A (14). IncludeAllViews with DeleteSheets deletes
        /// only sheet 4. Views 1, 2 and 3 survive all three cases.
        /// </summary>
        [Theory]
        [InlineData(SheetOptions.SelectTypes, false, new[] { 13 })]
        [InlineData(SheetOptions.OnlyViewsOnSheets, false, new[] { 13, 14 })]
        [InlineData(SheetOptions.IncludeAllViews, true, new[] { 4 })]
        public void ViewsAndSheetsAreDeletedAsTheOptionsSay(SheetOptions sheetOptions, bool deleteSheets, int[] deleted)
        {
            var result = Upgrade(Views, false, options =>
            {
                options.IncludeSheetsOptions = sheetOptions;
                options.DeleteSheets = deleteSheets;
                options.CustomizedViewTypes.excludeViewType("FloorPlans");
            });

            Assert.Equal(Ids(null, Views).Except(deleted), Ids(result.Copy));
        }

        [Fact]
        public void ACopyLeftWithoutUserViewsGetsADraftingViewWithItsNote()
        {
            // The model has no user views, only a template and the two types a drafting view and a
            // note need.
            string entries = "<Element Id=\"3\" Class=\"View\" Name=\"Plan template\" ViewType=\"FloorPlan\" Template=\"true\"/>"
                + "<Element Id=\"8\" Class=\"ViewFamilyType\" Name=\"Drafting\" ViewFamily=\"Drafting\"/>"
                + "<Element Id=\"9\" Class=\"TextNoteType\" Name=\"2.5mm\"/>";

            var result = Upgrade(entries, false, options => { });

            // The new view and note take ids 10 and 11, the next ids after the highest existing
            // one, 9.
            Assert.Equal("ViewDrafting", (string)Models.Entry(result.Copy, "Element", 10).Attribute("Class"));
            XElement note = Models.Entry(result.Copy, "Element", 11);
            Assert.Equal(("TextNote", "10", "DraftingText"), ((string)note.Attribute("Class"), (string)note.Attribute("ViewId"), (string)note.Attribute("Text")));

            // Without the drafting ViewFamilyType, no view can be made, and the main model is
            // expected to fail with UnknownError.
            var withoutType = Upgrade("<Element Id=\"9\" Class=\"TextNoteType\" Name=\"2.5mm\"/>", false, options => { });

            AReferencedFile main = withoutType.Graph.GetMainModels().Single();
            Assert.Equal((FileTransmissionStatus.Failed, TransmissionFailureType.UnknownError), (main.GetTransmissionStatus(), main.TransmissionFailureType));
        }

        [Fact]
        public void PurgingGoesRoundByRoundAndRemovingWorksetsDetaches()
        {
            // The copy keeps all Views ids plus material 12. Symbol 11 and then family 10 are
            // purged, so the purge must repeat after 11 is gone. RemoveWorksets turns worksharing
            // off.
            var result = Upgrade(Views + Chain, true, options =>
            {
                options.PurgeUnused = true;
                options.RemoveWorksets = true;
            });

            Assert.Equal(Ids(null, Views).Append(12).OrderBy(id => id), Ids(result.Copy));
            Assert.Equal("false", (string)XDocument.Load(result.Copy).Root.Attribute("Workshared"));
            Assert.Equal(UpgradeFailureType.UpgradeSucceeded, result.Graph.GetMainModels().Single().UpgradeFailureType);
        }

        [Fact]
        public void FailuresRaisedWhileDeletingAreKeptAndAnUnresolvedOneIsUndone()
        {
            // Sheet 4 raises a warning, which names element 1 as additional, and an error that has
            // a resolution. Symbol 11 raises an error with no resolution.
            string failures = "<Failure OnDelete=\"4\" Severity=\"Warning\" Description=\"Viewport lost\" Additional=\"1\"/>"
                + "<Failure OnDelete=\"4\" Severity=\"Error\" Description=\"Sheet in use\" Resolution=\"Delete anyway\"/>"
                + "<Failure OnDelete=\"11\" Severity=\"Error\" Description=\"Symbol in use\"/>";

            var result = Upgrade(Views + Content + failures, true, options =>
            {
                options.DeleteSheets = true;
                options.PurgeUnused = true;
            });

            // Only sheet 4 is removed. The unresolved error leaves 10, 11 and 15 in place, so 15
            // is kept along with 11.
            Assert.Equal(Ids(null, Views + Content).Except(new[] { 4 }), Ids(result.Copy));
            // Worksharing stays on because RemoveWorksets is not set.
            Assert.Equal("true", (string)XDocument.Load(result.Copy).Root.Attribute("Workshared"));
            // Failures are keyed by the copy's path. Sorting by description gives the order the
            // next assertions rely on.
            var errors = result.Graph.Errors[result.Copy].OrderBy(f => f.Description).ToList();
            Assert.Equal(new[] { "Sheet in use", "Symbol in use", "Viewport lost" }, errors.Select(f => f.Description));
            Assert.Equal(new[] { FailureSeverity.Error, FailureSeverity.Error, FailureSeverity.Warning }, errors.Select(f => f.Severity));
            Assert.Equal(new[] { "Delete anyway", null, null }, errors.Select(f => f.Resolution));
            // Element labels read "Workset : Name : Id", and drop the workset part when the
            // element has none, as for symbol 11.
            Assert.Equal(new[] { "Interior : A101 : 4" }, errors[2].Elems);
            Assert.Equal(new[] { "Interior : Level 1 : 1" }, errors[2].AdditionalElems);
            Assert.Equal(new[] { "Door 900 : 11" }, errors[1].Elems);
        }

        [Theory]
        [InlineData(SheetOptions.SelectTypes)]
        [InlineData(SheetOptions.OnlyViewsOnSheets)]
        public void AFailedViewStepIsReportedThoughThePurgeStillRuns(SheetOptions sheetOptions)
        {
            // A floor plan that cannot be deleted makes the view step fail.
            string stuck = "<Element Id=\"16\" Class=\"View\" Name=\"Level 3\" ViewType=\"FloorPlan\" NonDeletable=\"true\"/>";

            var result = Upgrade(Views + Content + stuck, false, options =>
            {
                options.IncludeSheetsOptions = sheetOptions;
                options.CustomizedViewTypes.excludeViewType("FloorPlans");
                options.PurgeUnused = true;
            });

            // Every Views id is still present, so the failed step deletes none of its views, not
            // only 16. The purge still removes 10, 11 and 15.
            Assert.Equal(UpgradeFailureType.UnableToDeleteViewsNotOnSheets, result.Graph.GetMainModels().Single().UpgradeFailureType);
            Assert.Equal(Ids(null, Views + stuck).Append(12).OrderBy(id => id), Ids(result.Copy));
        }

        [Fact]
        public void AFailedSaveIsReported()
        {
            // Deleting sheet 4 raises this warning, which gives FailuresProcessing an event to
            // fire on. Its handler deletes the output folder, so the save that follows fails.
            string warning = "<Failure OnDelete=\"4\" Severity=\"Warning\" Description=\"Viewport lost\"/>";

            var result = Upgrade(Views + warning, false, options => options.DeleteSheets = true,
                (revitApp, output) => revitApp.FailuresProcessing += (sender, e) => Directory.Delete(output, true));

            Assert.Equal(UpgradeFailureType.UnableToSaveDocument, result.Graph.GetMainModels().Single().UpgradeFailureType);
        }

        [Fact]
        public void TheViewsToKeepHoldNoInvalidId()
        {
            // Viewport 17 places section 14 on a sheet as well.
            string model = Models.Write(Models.NewFolder() + "/Main.rvt", Views + "<Element Id=\"17\" Class=\"Viewport\" ViewId=\"14\"/>");
            Application revitApp = new Application();
            Document doc = revitApp.OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(model), new OpenOptions());

            ICollection<ElementId> toKeep = new eTransmitUpgradeOMatic(revitApp).getViewsOnSheets(doc);

            Assert.DoesNotContain(ElementId.InvalidElementId, toKeep);
            // The ids may repeat, so they are made distinct. They are sorted as strings, which
            // puts "14" before "2". The expected set holds the primary view 1 of dependent view 2,
            // template 3, sheet 4 and schedule 6.
            Assert.Equal(new[] { "1", "14", "2", "3", "4", "6" }, toKeep.Select(id => id.ToString()).Distinct().OrderBy(id => id));
        }
    }
}
