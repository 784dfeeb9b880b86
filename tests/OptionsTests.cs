/*
 * Checks how TransmissionViews reads journal data and name strings, and that a copy of
 * TransmissionOptions keeps its sheet choices.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;

namespace eTransmitForRevitDB.Tests
{
    public class OptionsTests
    {
        [Fact]
        public void JournalDataExcludesExactlyTheTypesItSaysNoTo()
        {
            TransmissionViews views = new TransmissionViews();

            // "No" with a capital letter is expected to leave Legends included, so only an exact
            // lowercase "no" excludes a type.
            views.setTransmissionViewsByJournal(new Dictionary<string, string> { { "FloorPlans", "no" }, { "Sections", "no" }, { "Legends", "No" } });
            Assert.Equal(new[] { ViewType.FloorPlan, ViewType.Section }, views.getExcludedviews().OrderBy(v => v));
            // A second journal call replaces the excluded set rather than adding to it, so
            // Sections is included again.
            views.setTransmissionViewsByJournal(new Dictionary<string, string> { { "FloorPlans", "no" } });
            Assert.Equal(new[] { ViewType.FloorPlan }, views.getExcludedviews());
            Assert.True(views.ifIncluded("Sections"));

            views.setOneViewType("FloorPlans", "true");
            // "yes" is expected to give Legends:false, so only "true" includes a type here.
            views.setOneViewType("Legends", "yes");
            List<string> names = views.getViewTypeNameList();
            // One "Name:value" string per view type, fourteen in all. Each one is accepted back,
            // while an unknown type name is rejected.
            Assert.Equal(14, names.Count);
            Assert.Contains("FloorPlans:true", names);
            Assert.Contains("Legends:false", names);
            Assert.All(names, name => Assert.True(views.checkViewTypeName(name)));
            Assert.False(views.checkViewTypeName("Floors:true"));
        }

        [Fact]
        public void ACopyOfTheOptionsKeepsItsSheetChoices()
        {
            TransmissionOptions options = new TransmissionOptions("out", Models.LinkTypes);
            options.IncludeSheetsOptions = SheetOptions.OnlyViewsOnSheets;
            options.RemoveSheetOptions = SheetOptions.SelectTypes;

            TransmissionOptions copy = new TransmissionOptions(options);

            // SheetOptions reports the include choice while DeleteSheets is off and the remove
            // choice once it is set, and the copy keeps both.
            Assert.Equal(SheetOptions.OnlyViewsOnSheets, copy.SheetOptions);
            copy.DeleteSheets = true;
            Assert.Equal(SheetOptions.SelectTypes, copy.SheetOptions);
        }
    }
}
