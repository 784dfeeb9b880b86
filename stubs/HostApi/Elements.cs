// A plain stand-in of the host CAD application's API (elements, views and collectors), not the
// host's own code. Each element is one Element entry of the model file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        ThreeD,
        AreaPlan,
        CeilingPlan,
        Detail,
        DraftingView,
        Elevation,
        FloorPlan,
        ColumnSchedule,
        Legend,
        Rendering,
        Schedule,
        Section,
        EngineeringPlan,
        Walkthrough,
        DrawingSheet,
        ProjectBrowser,
        SystemBrowser
    }

    public enum ViewFamily
    {
        Drafting
    }

    public enum BuiltInParameter
    {
        VIEW_DEPENDENCY_PARENTVIEW
    }

    public enum HorizontalTextAlignment
    {
        Center
    }

    /// <summary>
    /// This stub's XYZ holds no coordinates and offers only Zero; Revit's XYZ has a public
    /// constructor taking x, y and z and exposes X, Y and Z.
    /// </summary>
    public class XYZ
    {
        private XYZ()
        {
        }

        public static XYZ Zero { get; } = new XYZ();
    }

    public class WorksetId
    {
        internal WorksetId(long value)
        {
            Value = value;
        }

        internal long Value { get; }
    }

    public class Workset
    {
        internal Workset(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// The model's Workset entries.
    /// </summary>
    public class WorksetTable
    {
        private readonly List<XElement> m_worksets;

        internal WorksetTable(IEnumerable<XElement> worksets)
        {
            m_worksets = worksets.ToList();
        }

        /// <summary>
        /// Null when no workset has the id.
        /// </summary>
        public Workset GetWorkset(WorksetId id)
        {
            XElement workset = m_worksets.Find(w => (long?)w.Attribute("Id") == id.Value);
            return workset == null ? null : new Workset((string)workset.Attribute("Name"));
        }
    }

    public class Parameter
    {
        private readonly ElementId m_value;

        internal Parameter(ElementId value)
        {
            m_value = value;
        }

        public bool HasValue
        {
            get { return m_value != ElementId.InvalidElementId; }
        }

        public ElementId AsElementId()
        {
            return m_value;
        }
    }

    public class Element
    {
        private readonly XElement m_entry;

        internal Element(XElement entry)
        {
            m_entry = entry;
        }

        public ElementId Id
        {
            get { return ReadId(m_entry, "Id"); }
        }

        public string Name
        {
            get { return (string)m_entry.Attribute("Name") ?? ""; }
        }

        public WorksetId WorksetId
        {
            get { return new WorksetId((long?)m_entry.Attribute("Workset") ?? 0); }
        }

        /// <summary>
        /// The dependency parent is the PrimaryViewId; null where there is none.
        /// </summary>
        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            // This stub ignores parameterId, so any built-in parameter asked for reads
            // PrimaryViewId; Revit returns the parameter that is named.
            return m_entry.Attribute("PrimaryViewId") == null ? null : new Parameter(ReadId(m_entry, "PrimaryViewId"));
        }

        internal XElement Entry
        {
            get { return m_entry; }
        }

        internal string ClassName
        {
            get { return (string)m_entry.Attribute("Class"); }
        }

        internal bool NonDeletable
        {
            get { return (bool?)m_entry.Attribute("NonDeletable") ?? false; }
        }

        /// <summary>
        /// The ids that an entry's attribute lists, separated by spaces.
        /// </summary>
        internal static IEnumerable<ElementId> ReadIds(XElement entry, string attribute)
        {
            string ids = (string)entry.Attribute(attribute) ?? "";
            return ids.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(id => new ElementId(long.Parse(id)));
        }

        internal static ElementId ReadId(XElement entry, string attribute)
        {
            long? id = (long?)entry.Attribute(attribute);
            return id.HasValue ? new ElementId(id.Value) : ElementId.InvalidElementId;
        }

        internal static Element FromEntry(XElement entry)
        {
            switch ((string)entry.Attribute("Class"))
            {
                case "View":
                    return new View(entry);
                case "ViewSheet":
                    return new ViewSheet(entry);
                case "ViewDrafting":
                    return new ViewDrafting(entry);
                case "Viewport":
                    return new Viewport(entry);
                case "ScheduleSheetInstance":
                    return new ScheduleSheetInstance(entry);
                case "ViewFamilyType":
                    return new ViewFamilyType(entry);
                case "TextNote":
                    return new TextNote(entry);
                default:
                    return new Element(entry);
            }
        }
    }

    public class View : Element
    {
        internal View(XElement entry)
            : base(entry)
        {
        }

        public virtual ViewType ViewType
        {
            get { return Enum.Parse<ViewType>((string)Entry.Attribute("ViewType")); }
        }

        public bool IsTemplate
        {
            get { return (bool?)Entry.Attribute("Template") ?? false; }
        }

        public ElementId GetPrimaryViewId()
        {
            return ReadId(Entry, "PrimaryViewId");
        }
    }

    public class ViewSheet : View
    {
        internal ViewSheet(XElement entry)
            : base(entry)
        {
        }

        public override ViewType ViewType
        {
            get { return ViewType.DrawingSheet; }
        }
    }

    public class ViewDrafting : View
    {
        internal ViewDrafting(XElement entry)
            : base(entry)
        {
        }

        public override ViewType ViewType
        {
            get { return ViewType.DraftingView; }
        }

        /// <summary>
        /// Needs a ViewFamilyType of family Drafting.
        /// </summary>
        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type && type.ViewFamily == ViewFamily.Drafting))
            {
                throw new ArgumentException("Element " + viewFamilyTypeId + " is no drafting view type");
            }
            return (ViewDrafting)document.AddElement("ViewDrafting");
        }
    }

    public class Viewport : Element
    {
        internal Viewport(XElement entry)
            : base(entry)
        {
        }

        public ElementId ViewId
        {
            get { return ReadId(Entry, "ViewId"); }
        }
    }

    public class ScheduleSheetInstance : Element
    {
        internal ScheduleSheetInstance(XElement entry)
            : base(entry)
        {
        }

        public ElementId ScheduleId
        {
            get { return ReadId(Entry, "ScheduleId"); }
        }
    }

    public class ViewFamilyType : Element
    {
        internal ViewFamilyType(XElement entry)
            : base(entry)
        {
        }

        public ViewFamily ViewFamily
        {
            get { return Enum.Parse<ViewFamily>((string)Entry.Attribute("ViewFamily")); }
        }
    }

    public class TextNoteOptions
    {
        public HorizontalTextAlignment HorizontalAlignment { get; set; }

        public ElementId TypeId { get; set; }
    }

    public class TextNote : Element
    {
        internal TextNote(XElement entry)
            : base(entry)
        {
        }

        /// <summary>
        /// Adds a text note holding the text to the view.
        /// </summary>
        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
        {
            // This stub ignores position and options; Revit places the note at position and takes
            // its type and alignment from options.
            return (TextNote)document.AddElement("TextNote", new XAttribute("ViewId", viewId), new XAttribute("Text", text));
        }
    }

    /// <summary>
    /// The document's elements, narrowed by class.
    /// </summary>
    public class FilteredElementCollector
    {
        private List<Element> m_elements;

        public FilteredElementCollector(Document document)
        {
            m_elements = document.Elements;
        }

        /// <summary>
        /// Keeps the elements of that class or of a class derived from it.
        /// </summary>
        public FilteredElementCollector OfClass(Type type)
        {
            m_elements = m_elements.Where(type.IsInstanceOfType).ToList();
            return this;
        }

        /// <summary>
        /// Without an OfClass call, this stub returns every element; Revit throws when a collector
        /// with no filter applied is read.
        /// </summary>
        public IList<Element> ToElements()
        {
            return new List<Element>(m_elements);
        }

        public ICollection<ElementId> ToElementIds()
        {
            return m_elements.Select(e => e.Id).ToList();
        }
    }
}
