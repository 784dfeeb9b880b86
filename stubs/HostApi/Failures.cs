// A plain stand-in of the host CAD application's API (failures posted while a transaction
// commits), not the host's own code. Each failure is one Failure entry of the model file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.Revit.DB
{
    public enum FailureSeverity
    {
        Warning,
        Error,
        DocumentCorruption
    }

    public enum FailureProcessingResult
    {
        ProceedWithCommit
    }

    /// <summary>
    /// A failure posted by deleting the element that its entry names.
    /// </summary>
    public class FailureMessageAccessor
    {
        private readonly XElement m_entry;
        private readonly ElementId m_failingId;

        internal FailureMessageAccessor(XElement entry, ElementId failingId)
        {
            m_entry = entry;
            m_failingId = failingId;
        }

        public FailureSeverity GetSeverity()
        {
            return Enum.Parse<FailureSeverity>((string)m_entry.Attribute("Severity"));
        }

        public string GetDescriptionText()
        {
            return (string)m_entry.Attribute("Description");
        }

        public bool HasResolutions()
        {
            return m_entry.Attribute("Resolution") != null;
        }

        public string GetDefaultResolutionCaption()
        {
            return (string)m_entry.Attribute("Resolution");
        }

        public ICollection<ElementId> GetFailingElementIds()
        {
            return new List<ElementId> { m_failingId };
        }

        public ICollection<ElementId> GetAdditionalElementIds()
        {
            return Element.ReadIds(m_entry, "Additional").ToList();
        }
    }

    /// <summary>
    /// The failures of one commit. A warning stays until it is deleted and an error until it is
    /// resolved; an error left, or a rollback, undoes the transaction.
    /// </summary>
    public class FailuresAccessor
    {
        private readonly Document m_document;
        private readonly List<FailureMessageAccessor> m_pending;
        private bool m_rolledBack;

        internal FailuresAccessor(Document document, IEnumerable<FailureMessageAccessor> posted)
        {
            m_document = document;
            m_pending = posted.ToList();
        }

        public IList<FailureMessageAccessor> GetFailureMessages()
        {
            return new List<FailureMessageAccessor>(m_pending);
        }

        public Document GetDocument()
        {
            return m_document;
        }

        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure.GetSeverity() == FailureSeverity.Warning)
            {
                m_pending.Remove(failure);
            }
        }

        public void ResolveFailure(FailureMessageAccessor failure)
        {
            if (failure.HasResolutions())
            {
                m_pending.Remove(failure);
            }
        }

        public void RollBackPendingTransaction()
        {
            m_rolledBack = true;
        }

        internal bool MustRollBack
        {
            get { return m_rolledBack || m_pending.Any(f => f.GetSeverity() != FailureSeverity.Warning); }
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class FailuresProcessingEventArgs : EventArgs
    {
        private readonly FailuresAccessor m_accessor;

        internal FailuresProcessingEventArgs(FailuresAccessor accessor)
        {
            m_accessor = accessor;
        }

        public FailuresAccessor GetFailuresAccessor()
        {
            return m_accessor;
        }

        public void SetProcessingResult(FailureProcessingResult result)
        {
            ProcessingResult = result;
        }

        internal FailureProcessingResult ProcessingResult { get; private set; }
    }
}
