/*
 * Builds a graph of models and the files they reference, then copies every included file of that
 * graph into output folders with Revit's CopyModel. TransmitFiles walks the graph and calls
 * TransmitOneFile once per target folder, and then turns the per-folder results into one status
 * and failure type for each file. TransmitOneFile may upgrade a copied Revit link and rewrites
 * that copy's references to relative short names. A callback handler is consulted before and after
 * the package and before and after each file, and it decides what happens after each failed file.
 * The upgrader's errors build up across the whole run and are handed to the graph at the end, so
 * CreateTransmissionGraph must run before TransmitFiles.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Exceptions;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using System.Runtime.Serialization.Json;

namespace eTransmitForRevitDB
{
    /// <summary>
    /// The main class for the eTransmit API.
    /// </summary>
    public class eTransmit
    {
        /// <summary>
        /// Created once per eTransmit and used only on copied Revit links when upgrading is
        /// requested. Its Errors are copied to the graph when TransmitFiles ends.
        /// </summary>
        private eTransmitUpgradeOMatic m_upgradeOMatic;
        private Autodesk.Revit.ApplicationServices.Application m_revitApp;

        /// <summary>
        /// Static, so subscribers receive FileAdded from every graph built through
        /// CreateTransmissionGraph, relayed by graph_FileAdded with the graph as sender.
        /// </summary>
        public static event FileAddedHandler FileAdded;

        /// <summary>
        /// Default constructor for eTransmit takes in the Revit Application to enable opening files.
        /// </summary>
        /// <param name="revitApp">The currently selected Revit Application.</param>
        public eTransmit(Application revitApp)
        {
            m_upgradeOMatic = new eTransmitUpgradeOMatic(revitApp);
            m_revitApp = revitApp;
        }

        public static TransmissionGraph CreateTransmissionGraph(IEnumerable<ModelPath> modelPaths,
            TransmissionCallbackHandler handler, Application revitApp, ref IList<String> additionalFiles)
        {
            // Only these five reference kinds are handed to the options the graph is built with.
            var filters = new List<ExternalFileReferenceType>
            {
                ExternalFileReferenceType.RevitLink,
                ExternalFileReferenceType.CADLink,
                ExternalFileReferenceType.Decal,
                ExternalFileReferenceType.KeynoteTable,
                ExternalFileReferenceType.DWFMarkup
            };
            // The output directory is empty here, because building the graph does not need one.
            TransmissionOptions options = new TransmissionOptions(String.Empty, filters);
            TransmissionGraph graph = new TransmissionGraph(modelPaths, options);
            // Subscribed before BuildGraph so that files added while the graph is being built are
            // relayed as well.
            graph.FileAdded += graph_FileAdded;
            graph.BuildGraph(ref handler, revitApp, ref additionalFiles);
            return graph;
        }

        static void graph_FileAdded(object sender, FileEventArgs e)
        {
            if (FileAdded != null)
                FileAdded(sender, e);
        }

        /// <summary>
        /// Copies one file into outputPath and returns why it failed, or NoFailure.
        /// upgradeFailureType is written only when a Revit link copy has readable transmission data
        /// and OpenAndUpgrade is set; otherwise the caller's value stays. sourceModel is null when
        /// a single output folder is used.
        /// </summary>
        private TransmissionFailureType TransmitOneFile (AReferencedFile aFile, ref TransmissionGraph graph, 
            TransmissionOptions options, TransmissionCallbackHandler handler, ref UpgradeFailureType upgradeFailureType,
            String outputPath, AReferencedFile sourceModel) 
        {
            // The handler gets aFile and graph by ref, and aPath is read only after this call, so
            // a replacement file made by the handler is the one copied.
            handler.PreTransmitFile(ref aFile, ref graph);

            ModelPath aPath = aFile.GetPath();
            String utilPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(aPath);

            // Server paths are not on the local disk, so only local files are checked for
            // existence before copying.
            if (!aPath.ServerPath && !File.Exists(utilPath)) { return TransmissionFailureType.FileNotFound; }

            // The destination keeps only the file name, so two files with the same name sent to
            // one folder meet here and the second returns FileAlreadyExists.
            String destination = Path.Combine(outputPath, aFile.GetShortName());
            if (File.Exists(destination)) { return TransmissionFailureType.FileAlreadyExists; }
            

            try
            {
                // The last argument is CopyModel's overwrite flag; with it false, an existing
                // target raises FileArgumentAlreadyExistsException.
                m_revitApp.CopyModel(aPath, destination, false);
            }
            catch (FileArgumentAlreadyExistsException e)
            {
                // Each known exception is written to the journal and mapped to its own failure
                // type; anything else becomes UnknownError.
                m_revitApp.WriteJournalComment("eTransmit - failed to copy model from " + ModelPathUtils.ConvertModelPathToUserVisiblePath(aPath) + " to " + destination + ". Extended message follows: " + e.Message, true);
                return TransmissionFailureType.FileAlreadyExists;
            }
            catch (CentralModelContentionException e)
            {
                m_revitApp.WriteJournalComment("eTransmit - failed to copy model from " + ModelPathUtils.ConvertModelPathToUserVisiblePath(aPath) + " to " + destination + ". Extended message follows: " + e.Message, true);
                return TransmissionFailureType.RevitServerFileInUse;
            }
            catch (RevitServerException e)
            {
                m_revitApp.WriteJournalComment("eTransmit - failed to copy model from " + ModelPathUtils.ConvertModelPathToUserVisiblePath(aPath) + " to " + destination + ". Extended message follows: " + e.Message, true);
                return TransmissionFailureType.RevitServerError;
            }
            catch (FileAccessException e)
            {
                m_revitApp.WriteJournalComment("eTransmit - failed to copy model from " + ModelPathUtils.ConvertModelPathToUserVisiblePath(aPath) + " to " + destination + ". Extended message follows: " + e.Message, true);
                return TransmissionFailureType.DirectoryNotWritable;
            }
            catch (Exception e)
            {
                m_revitApp.WriteJournalComment("eTransmit - failed to copy model from " + ModelPathUtils.ConvertModelPathToUserVisiblePath(aPath) + " to " + destination + ". Unexpected type of exception occurred. Extended message follows: " + e.Message, true);
                return TransmissionFailureType.UnknownError;
            }

            // Only Revit links that are not additional files carry references to repath. Every
            // other file counts as done once it is copied.
            if (aFile.GetFileType() == ExternalFileReferenceType.RevitLink && aFile.AdditionalFile == false)
            {
                TransmissionData data = null;

                // Transmission data is read from the copy and not the source, so every change
                // below touches only the transmitted copy.
                ModelPath copyPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(destination);

                try
                {
                    // If reading fails, data stays null, so no upgrade is done and the method
                    // returns UnableToRepathLinks further down.
                    data = new TransmissionData(TransmissionData.ReadTransmissionData(copyPath));
                }
                catch (Exception e)
                {
                    m_revitApp.WriteJournalComment(
                        "eTransmit - failed to read transmission data after copying model from " +
                        ModelPathUtils.ConvertModelPathToUserVisiblePath(aPath) + " to " + destination +
                        ". Extended message follows: " + e.Message, true);
                }

                if (options.OpenAndUpgrade && data != null)
                {
                    upgradeFailureType = m_upgradeOMatic.openUpgradeSave(copyPath, options);
                }

                if (data != null)
                {
                    ICollection<ElementId> affectedEFRs = data.GetAllExternalFileReferenceIds();
                    foreach (ElementId efrId in affectedEFRs)
                    {
                        ExternalFileReference child = data.GetDesiredReferenceData(efrId);
                        // The child is resolved against the source file's location aPath and not
                        // the copy, so relative references keep pointing where they did
                        // originally. The resolved path is the key used for the graph lookup.
                        AReferencedFile childFile = new AReferencedFile(child, aPath);

                        AReferencedFile fileGraphObject = graph.GetReferencedFile(childFile.GetPath());

                        // With a single output folder there is no source model, and an empty path
                        // stands in as the parent, so every main model's names are compared.
                        ModelPath parentPath = new ModelPath("");
                        if (sourceModel != null)
                        {
                            parentPath = sourceModel.GetPath();
                        }
                        // A reference is pointed at the copy only if the graph includes it, it is
                        // not a duplicate for this parent, and inspection found it. Any other
                        // Revit, CAD or decal reference keeps its own path and type, with its load
                        // flag set to false. Keynote tables and DWF markups are left unchanged.
                        if (!(graph.FileIsIncluded(child, aPath) && !graph.FileIsDuplicate(parentPath, childFile.GetPath(), m_revitApp) &&
                                                fileGraphObject.InspectionFailureType != InspectionFailureType.FileNotFound))
                        {
                            ExternalFileReferenceType myEfrType  = child.ExternalFileReferenceType;
                            if (myEfrType == ExternalFileReferenceType.RevitLink
                            || myEfrType == ExternalFileReferenceType.CADLink
                            || myEfrType == ExternalFileReferenceType.Decal)
                            {
                                data.SetDesiredReferenceData(efrId, child.GetPath(), child.PathType, false);
                            }
                            continue;
                        }

                        String shortName = AReferencedFile.GetShortName(child.GetPath());
                        // Included references become relative bare names, because every
                        // transmitted file lands beside this copy by short name. For example,
                        // C:\Proj\Links\A.rvt becomes A.rvt. A link that was unloaded stays
                        // unloaded.
                        data.SetDesiredReferenceData(efrId, new FilePath(shortName), PathType.Relative,
                            child.GetLinkedFileStatus() == LinkedFileStatus.Unloaded ? false : true);
                    }


                    try
                    {
                        // The copy is marked as transmitted. If writing fails, the copied file
                        // stays on disk but is reported as UnableToRepathLinks.
                        data.IsTransmitted = true;
                        TransmissionData.WriteTransmissionData(copyPath, data);
                    }
                    catch (Exception e)
                    {
                        m_revitApp.WriteJournalComment(
                            "eTransmit - failed to write transmission data to " + destination +
                            ". Extended message follows: " + e.Message, true);

                        return TransmissionFailureType.UnableToRepathLinks;
                    }
                }
                else
                {
                    return TransmissionFailureType.UnableToRepathLinks;
                }
            }
            return TransmissionFailureType.NoFailure;
        }

        /// <summary>
        /// Tries to transmit all of the files that are in the graph and returns whether or not   all the main models 
        /// are in the specified output directory.  Which means that this method returns false if there were nested
        /// link failures or unsuccessful transmissions.
        /// </summary>
        /// <param name="graph">The topology of the requested files to be transmitted.</param>
        /// <param name="options">The options with which to perform the transmission, including the output directory.</param>
        /// <param name="handler">A TransmissionCallbackHandler who can step in at various stages of transmission.</param>
        /// <returns>Whether or not the transmission succeeded for *all* of the main models?</returns>
        public bool TransmitFiles(TransmissionGraph graph, TransmissionOptions options, TransmissionCallbackHandler handler)
        {
            // The handler may replace graph and options by ref before enumeration starts.
            handler.PreTransmitPackage(ref graph, ref options);

            // The enumerator is driven by hand, so that a retry can process Current again without
            // calling MoveNext.
            IEnumerator<AReferencedFile> e = graph.GetEnumerator();

            // Set when the error handler asks to transmit the current file again at once.
            bool retryFile = false;
            // While retryFile is set, MoveNext is skipped, so the same file comes around again.
            while (retryFile || e.MoveNext())
            {
                retryFile = false;
                UpgradeFailureType upgradeFailureType = UpgradeFailureType.UpgradeNotSelected;
                // Files already tried and un-included files are skipped. After cancellation, the
                // remaining files stay NotTried.
                if (e.Current.GetTransmissionStatus() == FileTransmissionStatus.NotTried && e.Current.Included
                        && !handler.CancelOperation())
                {
                    // Results are keyed by output folder. In single-folder mode there is one
                    // entry, and in multi-folder mode there is one entry per source model that was
                    // copied to.
                    Dictionary<String, TransmissionFailureType> failures = new Dictionary<string, TransmissionFailureType>();
                    try
                    {
                        IEnumerable<AReferencedFile> sourceModels = graph.GetSourceModels(e.Current);

                        String baseOutputPath = options.GetBaseOutputDirectory();

                        if (options.MultipleOutputDirectories)
                        {
                            foreach (AReferencedFile sourceModel in sourceModels)
                            {
                                // Each source model gets a folder named after its file without the
                                // extension. For example, base D:\Out and source C:\Jobs\Tower.rvt
                                // give D:\Out\Tower. A copy is made there only if that folder
                                // already exists or the file has at most one source model.
                                String destinationFolder = Path.Combine(baseOutputPath, Path.GetFileNameWithoutExtension(ModelPathUtils.ConvertModelPathToUserVisiblePath(sourceModel.GetPath())));
                                if (Directory.Exists(destinationFolder) || sourceModels.Count() <= 1)
                                {
                                    TransmissionFailureType failCause = TransmitOneFile(e.Current, ref graph, options, handler, ref upgradeFailureType, destinationFolder, sourceModel);
                                    failures.Add(destinationFolder, failCause);
                                }
                            }
                        }
                        else
                        {
                            // No source model is passed, so TransmitOneFile compares duplicates
                            // against an empty parent path.
                            TransmissionFailureType failCause = TransmitOneFile(e.Current, ref graph, options, handler, ref upgradeFailureType, baseOutputPath, null);
                            failures.Add(baseOutputPath, failCause);
                        }
                    } catch (Exception ex)
                    {
                        // An unexpected exception ends this file's copies but not the loop. It is
                        // recorded as UnknownError, under an empty key beside the results already
                        // gathered, so the file is marked Failed below.
                        m_revitApp.WriteJournalComment(
                            "eTransmit - Transmitting a single file failed in an unexpected way. File was " +
                            e.Current.GetLongName() + ". Extended message follows: " + ex.Message, true);                       
                        failures.TryAdd(String.Empty, TransmissionFailureType.UnknownError);
                    }

                    // The handler runs before this file's status is updated, so it still sees
                    // NotTried.
                    handler.PostTransmitFile(e.Current, graph);
                    // The result is recorded on the graph's own entry for this path, looked up
                    // again because the handler may have replaced the graph. If no entry is found,
                    // nothing is recorded.
                    AReferencedFile toBeTransmitted = graph.GetReferencedFile(e.Current.GetPath());
                    if (toBeTransmitted != null)
                    {
                        // The first entry in dictionary order whose value is neither NoFailure nor
                        // UnableToRepathLinks decides failure. For example, {A: NoFailure, B:
                        // UnableToRepathLinks} gives Succeeded with UnableToRepathLinks, while {A:
                        // NoFailure, B: FileAlreadyExists} gives Failed with FileAlreadyExists.
                        var firstFailure = failures.FirstOrDefault((x) => x.Value != TransmissionFailureType.NoFailure
                                                                        && x.Value != TransmissionFailureType.UnableToRepathLinks);
                        // No match returns the default pair. An empty dictionary, for example when
                        // no source folder existed, also lands here and counts as Succeeded with
                        // NoFailure.
                        if (firstFailure.Equals(default(KeyValuePair<string, TransmissionFailureType>)))
                        {
                            bool anyRelFailures = failures.Any((x) => x.Value == TransmissionFailureType.UnableToRepathLinks);
                            toBeTransmitted.TransmissionFailureType = anyRelFailures ? TransmissionFailureType.UnableToRepathLinks
                                : TransmissionFailureType.NoFailure;
                            toBeTransmitted.SetTransmissionStatus(FileTransmissionStatus.Succeeded);
                        }
                        else
                        {
                            toBeTransmitted.TransmissionFailureType = firstFailure.Value;
                            toBeTransmitted.SetTransmissionStatus(FileTransmissionStatus.Failed);
                        }

                        // This holds the value set by the last TransmitOneFile call that upgraded,
                        // or UpgradeNotSelected.
                        toBeTransmitted.UpgradeFailureType = upgradeFailureType;

                        // A failed file goes to the error handler, which skips it, retries it or
                        // leaves the remaining files NotTried.
                        if (toBeTransmitted.GetTransmissionStatus() == FileTransmissionStatus.Failed)
                        {
                            AReferencedFile failedFile = toBeTransmitted;
                            ErrorHandlerResult answer = handler.HandleTransmissionError(ref failedFile, ref graph);
                            if (answer == ErrorHandlerResult.AbortRemainingFiles)
                            {
                                // Stopping still runs PostTransmitPackage and the error handoff
                                // below, and every file not yet reached stays NotTried.
                                break;
                            }
                            retryFile = answer == ErrorHandlerResult.RetryThisFile;
                            if (retryFile)
                            {
                                // The status is reset so that the retried pass gets through the
                                // NotTried check again.
                                toBeTransmitted.SetTransmissionStatus(FileTransmissionStatus.NotTried);
                            }
                        }
                    }
                }
            }

            handler.PostTransmitPackage(graph, options);

            // The upgrader's errors are copied to the graph before it stops processing errors.
            graph.Errors = m_upgradeOMatic.Errors;
            m_upgradeOMatic.stopProcessingErrors();

            // Only main models count. Any main model left NotTried after cancelling or aborting
            // makes this false, and a graph with no main models gives true.
            return graph.GetMainModels().All((x) => x.GetTransmissionStatus() == FileTransmissionStatus.Succeeded);
        }

        /// <summary>
        /// Resolves a relative path against the directory of the parent path.
        /// </summary>
        /// <param name="relativePath">The relative path.</param>
        /// <param name="parentPath">The parent path.</param>
        /// <returns>The resolved <see cref="ModelPath"/>, the relative path itself for a server parent, or an empty path on failure.</returns>
        public static ModelPath GetUnrelativizedPath(ModelPath relativePath, ModelPath parentPath)
        {
            // A relative path under a server parent is returned unchanged, without resolving it.
            if (parentPath.ServerPath)
            {
                return relativePath;
            }
            else
            {
                string parentPathString = ModelPathUtils.ConvertModelPathToUserVisiblePath(parentPath);
                string parentDirectory = Path.GetDirectoryName(parentPathString);

                string relativePathString = ModelPathUtils.ConvertModelPathToUserVisiblePath(relativePath);
                // For example, parent C:\Proj\Main.rvt and relative ..\Links\A.rvt combine to
                // C:\Proj\..\Links\A.rvt, which GetFullPath turns into C:\Links\A.rvt.
                string potentialPath = Path.Combine(parentDirectory, relativePathString);

                try
                {
                    return ModelPathUtils.ConvertUserVisiblePathToModelPath(Path.GetFullPath(potentialPath));
                }
                catch (Exception)
                {
                    // Any failure while resolving the path gives a ModelPath built from an empty
                    // string rather than throwing.
                    return ModelPathUtils.ConvertUserVisiblePathToModelPath("");
                }
            }
        }
    }
}
