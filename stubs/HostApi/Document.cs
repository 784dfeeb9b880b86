// A plain stand-in of the host CAD application's API (an open model and its transactions), not
// the host's own code. It works on the model file's XML; see the README for the format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    public enum DetachFromCentralOption
    {
        DetachAndPreserveWorksets,
        DetachAndDiscardWorksets
    }

    public enum ElementTypeGroup
    {
        TextNoteType
    }

    public class OpenOptions
    {
        public DetachFromCentralOption DetachFromCentralOption { get; set; }
    }

    public class WorksharingSaveAsOptions
    {
        public bool SaveAsCentral { get; set; }
    }

    public class SaveAsOptions
    {
        private WorksharingSaveAsOptions m_worksharingOptions;

        public bool OverwriteExistingFile { get; set; }

        public void SetWorksharingOptions(WorksharingSaveAsOptions worksharingOptions)
        {
            m_worksharingOptions = worksharingOptions;
        }

        internal bool SavesAsCentral
        {
            get { return m_worksharingOptions != null && m_worksharingOptions.SaveAsCentral; }
        }
    }

    /// <summary>
    /// A model loaded from its file. Changes stay in memory until SaveAs writes them.
    /// </summary>
    public class Document
    {
        /// <summary>
        /// The classes whose unused elements a purge finds.
        /// </summary>
        private static readonly string[] s_purgeableClasses =
            { "Appearance", "Material", "Family", "ImportCategory", "Structure", "Symbol", "Thermal" };

        private readonly Application m_application;
        private readonly string m_pathName;
        private readonly XDocument m_model;
        private readonly bool m_workshared;
        private List<Element> m_elements;
        private List<Element> m_beforeTransaction;
        private readonly List<FailureMessageAccessor> m_posted = new List<FailureMessageAccessor>();
        private long m_lastId;

        internal Document(Application application, string pathName, XDocument model, bool workshared)
        {
            m_application = application;
            m_pathName = pathName;
            m_model = model;
            m_workshared = workshared;
            m_elements = model.Root.Elements("Element").Select(Element.FromEntry).ToList();
            m_lastId = model.Root.Elements().Select(x => (long?)x.Attribute("Id") ?? 0).DefaultIfEmpty(0).Max();
        }

        public string PathName
        {
            get { return m_pathName; }
        }

        public bool IsWorkshared
        {
            get { return m_workshared; }
        }

        internal List<Element> Elements
        {
            get { return new List<Element>(m_elements); }
        }

        /// <summary>
        /// While a transaction is open, an element it deleted is still found, so that failures
        /// can name it.
        /// </summary>
        public Element GetElement(ElementId id)
        {
            return m_elements.Find(e => e.Id == id) ?? m_beforeTransaction?.Find(e => e.Id == id);
        }

        public WorksetTable GetWorksetTable()
        {
            return new WorksetTable(m_model.Root.Elements("Workset"));
        }

        public ElementId GetDefaultElementTypeId(ElementTypeGroup typeGroup)
        {
            Element type = m_elements.Find(e => e.ClassName == typeGroup.ToString());
            return type == null ? ElementId.InvalidElementId : type.Id;
        }

        public ISet<ElementId> GetUnusedAppearances()
        {
            return GetUnused("Appearance");
        }

        public ISet<ElementId> GetUnusedMaterials()
        {
            return GetUnused("Material");
        }

        public ISet<ElementId> GetUnusedFamilies()
        {
            return GetUnused("Family");
        }

        public ISet<ElementId> GetUnusedImportCategories()
        {
            return GetUnused("ImportCategory");
        }

        public ISet<ElementId> GetUnusedStructures()
        {
            return GetUnused("Structure");
        }

        public ISet<ElementId> GetUnusedSymbols()
        {
            return GetUnused("Symbol");
        }

        public ISet<ElementId> GetUnusedThermals()
        {
            return GetUnused("Thermal");
        }

        public ISet<ElementId> GetNonDeletableUnusedElements()
        {
            ISet<ElementId> unused = GetUnused(s_purgeableClasses);
            return new HashSet<ElementId>(m_elements.Where(e => e.NonDeletable && unused.Contains(e.Id)).Select(e => e.Id));
        }

        /// <summary>
        /// Removes the elements and posts the failures that name them. A non-deletable element
        /// throws and nothing is removed.
        /// </summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            // This stub removes only the listed elements; Revit's Delete also removes the elements
            // that depend on them and returns their ids as well.
            List<Element> deleted = m_elements.Where(e => elementIds.Contains(e.Id)).ToList();
            Element kept = deleted.Find(e => e.NonDeletable);
            if (kept != null)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Element " + kept.Id + " can't be deleted");
            }
            m_elements.RemoveAll(deleted.Contains);
            foreach (Element element in deleted)
            {
                foreach (XElement failure in m_model.Root.Elements("Failure").Where(f => Element.ReadId(f, "OnDelete") == element.Id))
                {
                    m_posted.Add(new FailureMessageAccessor(failure, element.Id));
                }
            }
            return deleted.Select(e => e.Id).ToList();
        }

        /// <summary>
        /// Writes the whole model back: worksets, links, elements and failures.
        /// </summary>
        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (File.Exists(filepath) && !options.OverwriteExistingFile)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException(filepath + " already exists");
            }
            if (m_workshared && !options.SavesAsCentral)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A workshared model must be saved as central");
            }
            m_model.Root.SetAttributeValue("Workshared", m_workshared);
            m_model.Root.Elements("Element").Remove();
            m_model.Root.Add(m_elements.Select(e => e.Entry));
            m_model.Save(filepath);
        }

        /// <summary>
        /// The stand-in holds no file open, so closing releases nothing.
        /// </summary>
        public void Close()
        {
        }

        internal Element AddElement(string className, params XAttribute[] attributes)
        {
            Element element = Element.FromEntry(new XElement("Element", new XAttribute("Id", ++m_lastId),
                new XAttribute("Class", className), attributes));
            m_elements.Add(element);
            return element;
        }

        internal void StartTransaction()
        {
            m_beforeTransaction = new List<Element>(m_elements);
        }

        /// <summary>
        /// Hands the posted failures to the application's handlers; a rollback, or an error left
        /// unresolved, undoes the transaction.
        /// </summary>
        internal void CommitTransaction()
        {
            if (m_posted.Count > 0)
            {
                FailuresAccessor accessor = new FailuresAccessor(this, m_posted);
                m_application.RaiseFailuresProcessing(new FailuresProcessingEventArgs(accessor));
                if (accessor.MustRollBack)
                {
                    RollBackTransaction();
                }
            }
            m_posted.Clear();
            m_beforeTransaction = null;
        }

        internal void RollBackTransaction()
        {
            m_elements = m_beforeTransaction;
            m_beforeTransaction = null;
            m_posted.Clear();
        }

        private ISet<ElementId> GetUnused(params string[] classNames)
        {
            HashSet<ElementId> present = new HashSet<ElementId>(m_elements.Select(e => e.Id));
            return new HashSet<ElementId>(m_elements
                .Where(e => classNames.Contains(e.ClassName) && !Element.ReadIds(e.Entry, "UsedBy").Any(present.Contains))
                .Select(e => e.Id));
        }
    }

    /// <summary>
    /// Groups the changes to a document: a rollback undoes them all.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly Document m_document;
        private bool m_started;

        /// <summary>
        /// This stub ignores the name; Revit shows a transaction's name in its undo list.
        /// </summary>
        public Transaction(Document document, string name)
        {
            m_document = document;
        }

        /// <summary>
        /// Start and Commit return nothing in this stub; in Revit both return a TransactionStatus.
        /// </summary>
        public void Start()
        {
            m_document.StartTransaction();
            m_started = true;
        }

        public void Commit()
        {
            m_started = false;
            m_document.CommitTransaction();
        }

        /// <summary>
        /// A transaction started and never committed is rolled back.
        /// </summary>
        public void Dispose()
        {
            if (m_started)
            {
                m_started = false;
                m_document.RollBackTransaction();
            }
        }
    }
}
