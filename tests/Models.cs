/*
 * Test helpers that write models, build graphs and read Link entries back. A model is an XML file
 * with a Model root holding Link entries. Graphs are built from user-visible paths, nodes are
 * looked up by path, and a Link entry's attributes are read from a written or transmitted model.
 * Paths stay plain strings until they are handed to the library, where each is converted to a
 * ModelPath.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using eTransmitForRevitDB;

namespace eTransmitForRevitDB.Tests
{
    /// <summary>
    /// Writes model files in a new folder and joins the library as the example does.
    /// </summary>
    internal static class Models
    {
        /// <summary>
        /// Every reference type except RasterImage; the tests pass this list wherever options
        /// should cover the usual link kinds.
        /// </summary>
        internal static readonly List<ExternalFileReferenceType> LinkTypes = new List<ExternalFileReferenceType>
        {
            ExternalFileReferenceType.RevitLink,
            ExternalFileReferenceType.CADLink,
            ExternalFileReferenceType.Decal,
            ExternalFileReferenceType.KeynoteTable,
            ExternalFileReferenceType.DWFMarkup
        };

        internal static string NewFolder()
        {
            // Each call makes a new, uniquely named folder, so tests never share files. The folder
            // is not deleted here.
            return Directory.CreateTempSubdirectory("etransmit-").FullName;
        }

        internal static string Write(string path, string entries, bool workshared = false)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The entries are inserted as raw XML, so they must already be well formed. Every
            // model starts with Transmitted set to false, which lets a test see the flag that a
            // transmit writes.
            File.WriteAllText(path, "<Model Workshared=\"" + (workshared ? "true" : "false") + "\" Transmitted=\"false\">" + entries + "</Model>");
            return path;
        }

        internal static string Link(int id, string type, string path, string pathType = "Absolute")
        {
            // The path is written unescaped, so it must hold no quote or other XML markup
            // characters. Status is always Loaded.
            return "<Link Id=\"" + id + "\" Type=\"" + type + "\" Path=\"" + path + "\" PathType=\"" + pathType + "\" Status=\"Loaded\"/>";
        }

        internal static TransmissionGraph Graph(Application revitApp, TransmissionCallbackHandler handler, ref IList<string> additionalFiles, params string[] models)
        {
            // The additional-files list is passed by reference straight through, so the caller
            // sees whatever the build adds to it.
            return eTransmit.CreateTransmissionGraph(models.Select(ModelPathUtils.ConvertUserVisiblePathToModelPath).ToList(), handler, revitApp, ref additionalFiles);
        }

        internal static TransmissionGraph Graph(Application revitApp, params string[] models)
        {
            // This overload uses a default handler and discards the additional files.
            IList<string> additionalFiles = new List<string>();
            return Graph(revitApp, new TransmissionCallbackHandler(), ref additionalFiles, models);
        }

        internal static AReferencedFile Node(TransmissionGraph graph, string path)
        {
            return graph.GetReferencedFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(path));
        }

        internal static (string Path, string PathType, string Status) LinkOf(string model, int id)
        {
            XElement link = Entry(model, "Link", id);
            return ((string)link.Attribute("Path"), (string)link.Attribute("PathType"), (string)link.Attribute("Status"));
        }

        internal static XElement Entry(string model, string kind, int id)
        {
            // Returns null when no entry has the id and throws when two share it; LinkOf then
            // fails on a null result.
            return XDocument.Load(model).Root.Elements(kind).SingleOrDefault(e => (int)e.Attribute("Id") == id);
        }
    }
}
