// A plain stand-in of the host CAD application's API (element ids and a model's links), not the
// host's own code. A model is an XML file; see the README for its format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Autodesk.Revit.DB
{
    public enum ExternalFileReferenceType
    {
        RevitLink,
        CADLink,
        Decal,
        KeynoteTable,
        DWFMarkup,
        RasterImage
    }

    public enum PathType
    {
        Absolute,
        Relative,
        Server,
        Content
    }

    public enum LinkedFileStatus
    {
        Loaded,
        Unloaded
    }

    /// <summary>
    /// An element's id, compared by its number.
    /// </summary>
    public class ElementId
    {
        private readonly long m_value;

        public ElementId(long id)
        {
            m_value = id;
        }

        public static ElementId InvalidElementId { get; } = new ElementId(-1);

        public static bool operator ==(ElementId left, ElementId right)
        {
            return left is null ? right is null : left.Equals(right);
        }

        public static bool operator !=(ElementId left, ElementId right)
        {
            return !(left == right);
        }

        public override bool Equals(object obj)
        {
            return obj is ElementId other && other.m_value == m_value;
        }

        public override int GetHashCode()
        {
            return m_value.GetHashCode();
        }

        public override string ToString()
        {
            return m_value.ToString();
        }
    }

    /// <summary>
    /// One Link entry of a model, with the path of the model that holds it.
    /// </summary>
    public class ExternalFileReference
    {
        private readonly ExternalFileReferenceType m_type;
        private readonly ModelPath m_path;
        private readonly PathType m_pathType;
        private readonly LinkedFileStatus m_status;
        private readonly ModelPath m_holder;

        internal ExternalFileReference(ExternalFileReferenceType type, ModelPath path, PathType pathType,
            LinkedFileStatus status, ModelPath holder)
        {
            m_type = type;
            m_path = path;
            m_pathType = pathType;
            m_status = status;
            m_holder = holder;
        }

        public ExternalFileReferenceType ExternalFileReferenceType
        {
            get { return m_type; }
        }

        public PathType PathType
        {
            get { return m_pathType; }
        }

        public ModelPath GetPath()
        {
            return m_path;
        }

        public LinkedFileStatus GetLinkedFileStatus()
        {
            return m_status;
        }

        /// <summary>
        /// A Relative path resolved against the folder of the model that holds it; the others as
        /// they are.
        /// </summary>
        public ModelPath GetAbsolutePath()
        {
            if (m_pathType != PathType.Relative)
            {
                return m_path;
            }
            string folder = Path.GetDirectoryName(m_holder.ToString());
            return ModelPathUtils.ConvertUserVisiblePathToModelPath(Path.GetFullPath(Path.Combine(folder, m_path.ToString())));
        }

        internal ExternalFileReference WithPath(ModelPath path, PathType pathType, LinkedFileStatus status)
        {
            return new ExternalFileReference(m_type, path, pathType, status, m_holder);
        }

        internal XElement ToEntry(ElementId id)
        {
            return new XElement("Link", new XAttribute("Id", id), new XAttribute("Type", m_type),
                new XAttribute("Path", m_path), new XAttribute("PathType", m_pathType), new XAttribute("Status", m_status));
        }
    }

    /// <summary>
    /// The Link entries and the Transmitted flag of a model file.
    /// </summary>
    public class TransmissionData
    {
        private readonly List<ElementId> m_ids = new List<ElementId>();
        private readonly Dictionary<ElementId, ExternalFileReference> m_references = new Dictionary<ElementId, ExternalFileReference>();

        private TransmissionData()
        {
        }

        public TransmissionData(TransmissionData other)
        {
            m_ids.AddRange(other.m_ids);
            m_references = new Dictionary<ElementId, ExternalFileReference>(other.m_references);
            IsTransmitted = other.IsTransmitted;
        }

        public bool IsTransmitted { get; set; }

        /// <summary>
        /// Null for a file that is not a model.
        /// </summary>
        public static TransmissionData ReadTransmissionData(ModelPath path)
        {
            XDocument model = ModelFile.Load(path);
            if (model == null)
            {
                return null;
            }
            TransmissionData data = new TransmissionData();
            data.IsTransmitted = (bool?)model.Root.Attribute("Transmitted") ?? false;
            foreach (XElement link in model.Root.Elements("Link"))
            {
                ElementId id = new ElementId((long)link.Attribute("Id"));
                data.m_ids.Add(id);
                data.m_references[id] = new ExternalFileReference(
                    Enum.Parse<ExternalFileReferenceType>((string)link.Attribute("Type")),
                    ModelPathUtils.ConvertUserVisiblePathToModelPath((string)link.Attribute("Path")),
                    Enum.Parse<PathType>((string)link.Attribute("PathType")),
                    Enum.Parse<LinkedFileStatus>((string)link.Attribute("Status") ?? "Loaded"), path);
            }
            return data;
        }

        /// <summary>
        /// Rewrites only the Link entries and the Transmitted flag; the rest of the file stays.
        /// </summary>
        public static void WriteTransmissionData(ModelPath path, TransmissionData data)
        {
            XDocument model = ModelFile.Load(path);
            if (model == null)
            {
                throw new Autodesk.Revit.Exceptions.ApplicationException(path + " is not a model");
            }
            model.Root.Elements("Link").Remove();
            model.Root.SetAttributeValue("Transmitted", data.IsTransmitted);
            model.Root.AddFirst(data.m_ids.Select(id => data.m_references[id].ToEntry(id)));
            model.Save(path.GetFileOnDisk());
        }

        public ICollection<ElementId> GetAllExternalFileReferenceIds()
        {
            return new List<ElementId>(m_ids);
        }

        public ExternalFileReference GetDesiredReferenceData(ElementId id)
        {
            return m_references[id];
        }

        public void SetDesiredReferenceData(ElementId id, ModelPath path, PathType pathType, bool shouldLoad)
        {
            m_references[id] = m_references[id].WithPath(path, pathType, shouldLoad ? LinkedFileStatus.Loaded : LinkedFileStatus.Unloaded);
        }
    }

    /// <summary>
    /// Reads model files for the stand-in.
    /// </summary>
    internal static class ModelFile
    {
        /// <summary>
        /// The model's XML, or null for a file that is not a model. A missing file throws.
        /// </summary>
        internal static XDocument Load(ModelPath path)
        {
            string file = path.GetFileOnDisk();
            try
            {
                XDocument model = XDocument.Load(file);
                return model.Root.Name == "Model" ? model : null;
            }
            catch (XmlException)
            {
                return null;
            }
        }
    }
}
