// A plain stand-in of the host CAD application's API (the application), not the host's own code.
using System;
using System.IO;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>
    /// The host application. Whoever plays the host creates it.
    /// </summary>
    public class Application
    {
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;

        /// <summary>
        /// Copies the model's bytes, creating the destination folder.
        /// </summary>
        public void CopyModel(ModelPath source, string destinationFilePath, bool overwrite)
        {
            string sourceFile = source.GetFileOnDisk();
            if (File.Exists(destinationFilePath) && !overwrite)
            {
                throw new FileArgumentAlreadyExistsException(destinationFilePath + " already exists");
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationFilePath)));
                File.Copy(sourceFile, destinationFilePath, overwrite);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new FileAccessException("Can't write " + destinationFilePath + ": " + e.Message);
            }
        }

        /// <summary>
        /// Writes the comment as one line on standard error.
        /// </summary>
        public void WriteJournalComment(string comment, bool timeStamp)
        {
            Console.Error.WriteLine(comment.Replace('\r', ' ').Replace('\n', ' '));
        }

        public Document OpenDocumentFile(ModelPath modelPath, OpenOptions openOptions)
        {
            XDocument model = ModelFile.Load(modelPath);
            if (model == null)
            {
                throw new Autodesk.Revit.Exceptions.ApplicationException(modelPath + " is not a model");
            }
            bool workshared = ((bool?)model.Root.Attribute("Workshared") ?? false)
                && openOptions.DetachFromCentralOption != DetachFromCentralOption.DetachAndDiscardWorksets;
            return new Document(this, modelPath.ToString(), model, workshared);
        }

        internal void RaiseFailuresProcessing(FailuresProcessingEventArgs args)
        {
            if (FailuresProcessing != null)
            {
                FailuresProcessing(this, args);
            }
        }
    }
}
