using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;

using System.IO;
using Autodesk.Revit.ApplicationServices;

namespace eTransmitForRevitDB
{
   /// <summary>
   /// A graph structure containing the files to transmit.
   /// </summary>
   public class TransmissionGraph : System.Collections.IEnumerable,
      IEnumerable<AReferencedFile>
   {
      private List<TransmissionNode> m_files;
      private TransmissionOptions m_options;
      private int m_rootModelsCount;
      private readonly IDictionary<ModelPath, IDictionary<string, ModelPath>> m_pathMaps; // root model name => <short name, path>
      private Dictionary<string, HashSet<FailureStorage>> m_errors;

      public event FileAddedHandler FileAdded;

      public TransmissionGraph(IEnumerable<ModelPath> rootModels, TransmissionOptions options)
      {
         // Node order is significant: the first m_rootModelsCount entries are always the root
         // models, and child indices stored in nodes refer to positions in this list.
         m_files = new List<TransmissionNode>();

         m_pathMaps = new Dictionary<ModelPath, IDictionary<string, ModelPath>>();

         m_rootModelsCount = rootModels.Count();
         m_options = options;

         foreach (ModelPath rootModelPath in rootModels)
         {
            AReferencedFile file = new AReferencedFile(rootModelPath);
            m_files.Add(new TransmissionNode(file));

            // FileAdded is still null while the constructor runs, because no handler can subscribe
            // before construction ends. No event is raised for root models.
            if (FileAdded != null)
            {
               FileAdded(this, new FileEventArgs(file));
            }

            // Each root model starts its own short-name map containing only itself. Duplicates are
            // detected within these maps.
            Dictionary<string, ModelPath> mappedPath = new Dictionary<string, ModelPath>();
            mappedPath.Add(AReferencedFile.GetShortName(rootModelPath), rootModelPath);
            // Passing the same root path twice makes Add throw, because ModelPath is the
            // dictionary key.
            m_pathMaps.Add(rootModelPath, mappedPath);
         }
      }

      public TransmissionGraph(ModelPath mainModelPath, TransmissionOptions options)
         : this(new List<ModelPath> { mainModelPath }, options)
      {

      }

      public IEnumerable<AReferencedFile> GetMainModels()
      {
         // This relies on the roots being the first nodes; addAdditionalFiles and BuildGraph only
         // ever append.
         return m_files.Take(m_rootModelsCount).Select(x => x.GetReferencedFile());
      }

      public IEnumerable<ModelPath> GetMainModelNames()
      {
         return GetMainModels().Select(x => x.GetPath());
      }

      /// <summary>
      /// Gets the set of root model files that includes the specified file.
      /// </summary>
      /// <param name="file"></param>
      /// <returns></returns>
      public IEnumerable<AReferencedFile> GetSourceModels(AReferencedFile file)
      {
         // Throws InvalidOperationException when the file is not a node of this graph. Matching is
         // by reference to the stored AReferencedFile, not by path.
         TransmissionNode targetNode = m_files.First(x => x.GetReferencedFile() == file);
         List<AReferencedFile> results = new();

         if (file.MainModel)
         {
            results.Add(file);
         }

         // we use breadth first search from the target node to all root nodes, we keep track of seen nodes
         // to avoid infinite loops
         List<int> seenNodes = new();
         IEnumerable<AReferencedFile> mainModels = GetMainModels();
         // The search starts from the parents of the target, so the target itself is added to the
         // results only through the MainModel check above.
         Queue<int> nodesVisiting = new(targetNode.GetParentIndices());
         while (nodesVisiting.Any())
         {
            int parent = nodesVisiting.Dequeue();

            // A node reached through several parents is queued once per parent; the seen check
            // keeps it from being processed twice and stops cycles in the link graph from looping
            // forever.
            if (seenNodes.Contains(parent))
            {
               continue;
            }

            TransmissionNode parentNode = m_files[parent];
            AReferencedFile parentFile = parentNode.GetReferencedFile();
            // mainModels is a deferred query over the first m_rootModelsCount nodes, so each
            // Contains call here enumerates it again.
            if (mainModels.Contains(parentFile))
            {
               results.Add(parentFile);
            }

            List<int> parentIndices = parentNode.GetParentIndices();
            foreach (int parentIndex in parentIndices)
            {
               nodesVisiting.Enqueue(parentIndex);
            }

            seenNodes.Add(parent);
         }

         return results;
      }

      public Dictionary<string, HashSet<FailureStorage>> Errors
      {
         get { return m_errors; }
         set { m_errors = value; }
      }

      /// <summary>
      /// Returns the "size" of the graph in terms of nodes
      /// </summary>
      /// <returns>The number of nodes in the graph.</returns>
      public int Count
      {
         get
         {
            return m_files.Count;
         }
      }

      /// <summary>
      /// Return the number of files that will be included.
      /// </summary>
      /// <returns>The number of files included in transmission.</returns>
      public int GetIncludedFileCount()
      {
         return m_files.Count(ifIncludeNode);
      }

      /// <summary>
      /// Returns the amount of space required to transmit all the files, if there is no file sharing.
      /// </summary>
      /// <remarks>
      /// Counts duplicates from multiple source directory.
      /// </remarks>
      /// <returns>The amount of disk space required to transmit all the files, if all output folders 
      /// use the same disk.</returns>
      public long GetTotalIncludedFileSizeWithMultiplicity()
      {
         // NOTE: The multiplicity of duplicate files is not deterministic; for example,
         // nested child files that are shared by multiple ultimate parents will be included
         // once for each different tree they exist in as a child file.  If a RVT is included
         // by parent A and by parent B, but it has a private child not known by A or B, the 
         // size counter might say the RVT has a multiplicity of two, but the private child
         // will likely have a multiplicity of one.
         //
         // This is the best answer this method has, but it's not exact.

         return m_files.Where(ifIncludeNode).Aggregate(0L, (size, node) => size + getNodeMultiplicity(node) * node.GetReferencedFile().Size);
      }

      /// <summary>
      /// Returns the amount of space required to transmit all the files, counting each file only once. 
      /// </summary>
      /// <returns></returns>
      public long GetTotalIncludedFileSize()
      {
         // Excluded files, whether ExcludedByType, ExcludedByParents or un-included, are left out. The total is
         // a long, so large models do not overflow an int.
         return m_files.Where(ifIncludeNode).Aggregate(0L, (size, node) => size + node.GetReferencedFile().Size);
      }

      /// <summary>
      /// Gets the immediate parents of the file.
      /// 
      /// If the given child file is not in the graph, an empty list is returned.
      /// </summary>
      /// <param name="child">The child file from which to calculate parent files.</param>
      /// <returns>A List of AReferencedFiles that are the parents of the given child.</returns>
      public List<AReferencedFile> GetParents(AReferencedFile child)
      {
         List<AReferencedFile> parentFiles = new(); // Assume the given child has no parents
         ModelPath childPath = child.GetPath();
         // The search is by path, so a different AReferencedFile object for the same path still
         // finds the node.
         int childIndex = GetIndexOfFile(childPath);
         if (childIndex == -1)
         {
            return parentFiles;
         }

         TransmissionNode childNode = m_files[childIndex];
         foreach (int parentIndex in childNode.GetParentIndices())
         {
            parentFiles.Add(m_files[parentIndex].GetReferencedFile());
         }
         return parentFiles;
      }

      /// <summary>
      /// Gets the immediate child of the file.
      /// 
      /// If the given parent file is not in the graph, an empty list is returned.
      /// </summary>
      /// <param name="parent">The parent file from which to calculate child files.</param>
      /// <returns>A List of AReferencedFiles that are the children of the given parent.</returns>
      public List<AReferencedFile> GetChildren(AReferencedFile parent)
      {
         List<AReferencedFile> childFiles = new(); // Assume the given parent has no children
         ModelPath parentPath = parent.GetPath();
         int parentIndex = GetIndexOfFile(parentPath);
         if (parentIndex == -1)
         {
            return childFiles;
         }

         TransmissionNode parentNode = m_files[parentIndex];
         foreach (int childIndex in parentNode.GetChildIndices())
         {
            childFiles.Add(m_files[childIndex].GetReferencedFile());
         }
         return childFiles;
      }

      /// <summary>
      /// Looks for a given path in the graph.  Returns the index of the node containing that file.
      /// </summary>
      /// <param name="path">The ModelPath to look for.</param>
      /// <returns>The index of the node containing the given path, or -1 if the file is not anywhere in the graph.</returns>
      /// <remarks>
      /// Only used to locate nodes for internal calculations, so it's internal.
      /// </remarks>
      internal int GetIndexOfFile(ModelPath path)
      {
         for (int i = 0; i < m_files.Count; i++)
         {
            TransmissionNode node = m_files[i];

            // This function will work for AReferencedFiles representing Revit Models and Revit families, but not CADs
            if (node.GetReferencedFile().GetPath().Compare(path) == 0)
            {
               return i;
            }
         }
         return -1; // didn't find it
      }

      public AReferencedFile GetReferencedFile(ModelPath path)
      {
         int fileIndex = GetIndexOfFile(path);
         if (fileIndex != -1)
         {
            return m_files[fileIndex].GetReferencedFile();
         }
         else
         {
            return null;
         }
      }

      public bool FileIsIncluded(ExternalFileReference efr, ModelPath parentFilePath)
      {
         ModelPath absolutePath;
         if (efr.PathType != PathType.Relative)
         {
            absolutePath = efr.GetAbsolutePath();
         }
         else
         {
            // Relative references are resolved against the parent's path before lookup, because
            // nodes store absolute paths.
            absolutePath = eTransmit.GetUnrelativizedPath(efr.GetPath(), parentFilePath);
         }
         AReferencedFile existingFile = GetReferencedFile(absolutePath);
         if (existingFile == null)
         {
            return false;
         }
         if (existingFile.GetTransmissionStatus() == FileTransmissionStatus.ExcludedByParents
            || existingFile.GetTransmissionStatus() == FileTransmissionStatus.ExcludedByType || !existingFile.Included)
         {
            return false;
         }

         return true;
      }

      /// <summary>
      /// Checks box of source models to see if file with the same .rvt name exists with a different full path.
      /// </summary>
      /// <remarks>
      /// We should probably save delegate references to rootModelPath => f(a) that check for prior existence, since that doesn't change over the
      /// course of the run and we just make a bunch of calls to this function.  We probably also should cache the result against boxedModel and 
      /// path to avoid manual equality comparisons.
      /// </remarks>
      /// <param name="sourceModelPath"></param>
      /// <param name="path"></param>
      /// <param name="revitApp"></param>
      /// <returns></returns>
      public bool FileIsDuplicate(ModelPath sourceModelPath, ModelPath path, Autodesk.Revit.ApplicationServices.Application revitApp)
      {
         // With multiple output directories, only names under the given source model are compared,
         // since each root gets its own output folder. Otherwise, or when the source model path is
         // empty (one output folder), every root's map is searched, because all files share one folder.
         try
         {
            string shortName = AReferencedFile.GetShortName(path);
            if (m_options.MultipleOutputDirectories && !sourceModelPath.Empty)
            {
               if (m_pathMaps.TryGetValue(sourceModelPath, out IDictionary<string, ModelPath> boxedHash))
               {
                  if (boxedHash.TryGetValue(shortName, out ModelPath actualPath))
                  {
                     // The same short name with a different full path counts as a duplicate. The
                     // same path found again does not.
                     if (actualPath.Compare(path) != 0)
                     {
                        return true;
                     }
                  }
               }
            }
            else
            {
               foreach (IDictionary<string, ModelPath> boxedHash in m_pathMaps.Values)
               {
                  if (boxedHash.TryGetValue(shortName, out ModelPath actualPath))
                  {
                     if (actualPath.Compare(path) != 0)
                        return true;
                  }
               }
            }
            return false;
         }
         catch (Exception e)
         {
            // If the check itself fails, treat the file as a duplicate.
            revitApp.WriteJournalComment("eTransmit - Couldn't tell whether file " +
               ModelPathUtils.ConvertModelPathToUserVisiblePath(path) + " was a duplicate; assuming yes. " +
               "Extended message: " + e.Message, true);
            // A failed check reports a duplicate, so an unclear file is handled as a name clash
            // rather than passed as unique.
            return true;
         }
      }

      /// <summary>
      /// Adds the files of a single transmission node to the graph.
      /// </summary>
      /// <param name="node">The node to expand.</param>
      /// <param name="currentNodeIdx">The index of the node we want to add children from.</param>
      /// <param name="handler">The handler for the transmission event.  If cancellation is requested here, we terminate the graph construction.</param>
      /// <param name="additionalFiles">the addition files</param>
      /// <returns>True if graph construction should continue, false if cancellation requested.</returns>
      private bool addChildrenOfOneNode(ref TransmissionNode node, ref int currentNodeIdx, ref TransmissionCallbackHandler handler, Autodesk.Revit.ApplicationServices.Application revitApp, ref IList<string> additionalFiles)
      {
         ModelPath nodeFilePath = node.GetReferencedFile().GetPath();

         // Take the file under consideration and see what it references
         string nodeFilePathString = ModelPathUtils.ConvertModelPathToUserVisiblePath(nodeFilePath);
         // Server paths are not checked with File.Exists. A missing local file is marked
         // FileNotFound and left as a leaf.
         if (!nodeFilePath.ServerPath && !File.Exists(nodeFilePathString))
         {
            node.GetReferencedFile().InspectionFailureType = InspectionFailureType.FileNotFound;
            return true;
         }

         // Only Revit links are inspected for further references.
         if (node.GetReferencedFile().GetFileType() != ExternalFileReferenceType.RevitLink)
         {
            return true;
         }

         // For an IFC-derived model such as 'test.ifc.rvt', the added '.rvt' suffix is removed
         // and the original 'test.ifc' is added to the additional files.
         if (additionalFiles is not null && nodeFilePathString.EndsWith(".ifc.rvt", StringComparison.OrdinalIgnoreCase))
         {
            // Example: "C:\a\test.ifc.rvt" has 17 characters; the last 4 are removed, giving
            // "C:\a\test.ifc".
            string newIfcName = nodeFilePathString.Remove(nodeFilePathString.Length - ".rvt".Length, ".rvt".Length);
            additionalFiles.Add(newIfcName);
         }

         // In some cases, user may want htm/ html formatted reports to be sent along with the IFC RVT.  The reports are 
         // automatically written to a folder called "ModelName_Reports" which sits 'next' to the IFC RVT that was selected 
         // for transmission. However, with project collaboration, the project manager typically doesn't have the model 
         // on their local drive. In this case, the next fallback location is the user's My Documents folder which we check as well.
         if (additionalFiles is not null)
         {
            try
            {
               // filepath for the first guess of the target 'ModelName_Reports'
               string modelFilePath = Path.GetDirectoryName(nodeFilePathString);
               // For "test.ifc.rvt" only the last extension is removed, so the folder searched is
               // "test.ifc_Reports".
               string targetReportName = Path.GetFileNameWithoutExtension(nodeFilePathString);
               targetReportName += "_Reports";

               string reportModelPath = Path.Combine(modelFilePath, targetReportName);
               bool reportDirectoryExists = Directory.Exists(reportModelPath);

               // If the directory doesn't exist, then try the second path for the target report
               if (!reportDirectoryExists)
               {
                  // The second location is Documents under the expanded user profile folder, used
                  // only when no reports folder sits next to the model.
                  string userDocumentPath = Environment.ExpandEnvironmentVariables("%userprofile%");
                  userDocumentPath = Path.Combine(userDocumentPath, "Documents");
                  reportModelPath = Path.Combine(userDocumentPath, targetReportName);
                  reportDirectoryExists = Directory.Exists(reportModelPath);
               }

               if (reportDirectoryExists)
               {
                  DirectoryInfo folder = new DirectoryInfo(reportModelPath);
                  // Only the top level of the reports folder is searched. Only .htm and .html
                  // files are added, with the extension compared without regard to case.
                  foreach (FileInfo file in folder.EnumerateFiles())
                  {
                     if (string.Equals(file.Extension, ".htm", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(file.Extension, ".html", StringComparison.OrdinalIgnoreCase))
                     {
                        additionalFiles.Add(file.FullName);
                     }
                  }
               }
            }
            catch (ArgumentException)
            {
               // Bad Paths will be logged in the transmit method, so there is no need to do any logging here.
            }
         }

         TransmissionData td = null;
         try
         {
            // Each failure below is recorded on the node and returns true, so one unreadable file
            // does not stop the inspection of the other files.
            td = TransmissionData.ReadTransmissionData(nodeFilePath);
         }
         catch (Autodesk.Revit.Exceptions.CentralModelContentionException e)
         {
            revitApp.WriteJournalComment("eTransmit - failed to read transmission data while inspecting file " +
               nodeFilePathString + ". Extended message follows: " + e.Message, true);
            node.GetReferencedFile().InspectionFailureType = InspectionFailureType.RevitServerFileInUse;
            return true;
         }
         catch (Autodesk.Revit.Exceptions.RevitServerException e)
         {
            revitApp.WriteJournalComment("eTransmit - failed to read transmission data while inspecting file " +
               nodeFilePathString + ". Extended message follows: " + e.Message, true);
            node.GetReferencedFile().InspectionFailureType = InspectionFailureType.RevitServerError;
            return true;
         }
         catch (Exception e)
         {
            revitApp.WriteJournalComment("eTransmit - failed to read transmission data while inspecting file " +
               nodeFilePathString + ". Received an unexpected error. Extended message follows: " + e.Message, true);
            node.GetReferencedFile().InspectionFailureType = InspectionFailureType.UnableToReadLinks;
            return true;
         }

         // A null result from ReadTransmissionData is recorded as UnableToReadLinks, the same as
         // an unexpected exception.
         if (td != null)
         {
            ICollection<ElementId> desiredData = td.GetAllExternalFileReferenceIds();
            ICollection<ExternalFileReferenceType> includedTypes = m_options.GetIncludedTypes();
            foreach (ElementId id in desiredData)
            {
               ExternalFileReference extFileRef = td.GetDesiredReferenceData(id);
               if (includedTypes.Contains(extFileRef.ExternalFileReferenceType))
               {
                  ModelPath childModelPath = extFileRef.GetPath();
                  // References with an empty file path or an empty server path are skipped, so no
                  // node is made for them.
                  FilePath nilFilePath = new FilePath("");
                  ServerPath nilServerPath = new ServerPath("", "");
                  if (childModelPath.Compare(nilFilePath) != 0 && childModelPath.Compare(nilServerPath) != 0)
                  {
                     AReferencedFile childReferencedFile = new AReferencedFile(extFileRef, nodeFilePath);

                     // Lookup is by path, so a file linked from several parents gets one node with
                     // several parent edges. This turns the tree of references into a graph.
                     int childFileIndex = GetIndexOfFile(childReferencedFile.GetPath());
                     // If we don't already have the child in the graph, add it.
                     if (childFileIndex == -1)
                     {
                        TransmissionNode childNode = new(childReferencedFile);
                        // Cancellation is checked before the child is appended, so a cancelled
                        // build leaves no node without edges.
                        if (handler.CancelOperation())
                        {
                           return false;
                        }

                        m_files.Add(childNode);

                        // The child was appended just above, so its index is m_files.Count - 1.
                        // This must run before any other node is added, and before GetSourceModels
                        // below, which walks up from the child's parents.
                        node.AddChild(m_files.Count - 1);

                        childNode.AddParent(currentNodeIdx);

                        string shortName = childReferencedFile.GetShortName();

                        // Determine what the source models are for the child file.
                        // We need this because we have to use a dictionary of hashmaps.  
                        // We can only detect a duplicate when we get two or more AReferencedFiles 
                        // for the same short file name.  So, we add it to the hash map whose key is the same as 
                        // the source model Revit model.  Otherwise we'll find dupes for everything with the
                        // same short name, which includes a _LOT_ of Revit family files, such as "Wall.rfa" and "Window 36x72.rfa".

                        IEnumerable<AReferencedFile> sourceModels = GetSourceModels(childReferencedFile);
                        // A file is mapped only under the root models it is reached from, and the
                        // first path seen for a short name stays in the map. A later file with the
                        // same short name but a different path is then reported by
                        // FileIsDuplicate.
                        foreach (ModelPath rootPath in sourceModels.Select(x => x.GetPath()).Where(rootPath => !m_pathMaps[rootPath].ContainsKey(shortName)))
                        {
                           m_pathMaps[rootPath].Add(shortName, childReferencedFile.GetPath());
                        }

                        if (FileAdded != null)
                        {
                           FileAdded(this, new FileEventArgs(childReferencedFile));
                        }
                     }
                     // Otherwise we have to add an edge to the now existing child.
                     else
                     {
                        TransmissionNode childNode = m_files[childFileIndex];
                        node.AddChild(childFileIndex);
                        childNode.AddParent(currentNodeIdx);
                     }
                  }
               }
            }
         }
         else
         {
            node.GetReferencedFile().InspectionFailureType = InspectionFailureType.UnableToReadLinks;
         }
         return true;
      }

      /// <summary>
      /// Adds children of the given node -- provided that child nodes haven't been revisited -- to graph.
      /// 
      /// In this method, we check that a node needs to be explored, call addChildrenOfOneNode and recur
      /// on any child nodes.  Childless nodes are leaf nodes.
      /// </summary>
      /// <param name="currentNode">The node to check for addition.</param>
      /// <param name="globallyDoneNodes">The nodes that are done being visited.</param>
      /// <param name="handler">The handler for the current transmission event.</param>
      /// <param name="additionalFiles">the list of additional files</param>
      /// <returns>True if construction should continue; false if user has canceled the operation.</returns>
      private bool AddNode(int currentNode, ref HashSet<int> globallyDoneNodes, ref TransmissionCallbackHandler handler, Autodesk.Revit.ApplicationServices.Application revitApp, ref IList<string> additionalFiles)
      {
         // Check if this node was already added by a different parent node.
         if (globallyDoneNodes.Contains(currentNode))
         {
            return true;
         }

         // visit it, processing only direct children
         TransmissionNode node = m_files[currentNode];
         bool continueConstruction = addChildrenOfOneNode(ref node, ref currentNode, ref handler, revitApp, ref additionalFiles);
         if (!continueConstruction)
         {
            return false;
         }
         // A cancelled node is never marked as done.
         globallyDoneNodes.Add(currentNode);

         // then visit its children and leaf descendents
         foreach (int nextIndex in node.GetChildIndices())
         {
            continueConstruction = AddNode(nextIndex, ref globallyDoneNodes, ref handler, revitApp, ref additionalFiles);
            if (!continueConstruction)
            {
               return false;
            }
         }

         return true;
      }

      /// <summary>
      /// Actually does the construction of the graph.
      /// 
      /// Visits the nodes, right now using DFS.
      /// </summary>
      /// <param name="handler">The CallbackHandler to the Transmission command; the cancel button is checked throughout this function.</param>
      /// <returns>Nothing.  The state of the internal graph is modified.</returns>
      public void BuildGraph(ref TransmissionCallbackHandler handler, Autodesk.Revit.ApplicationServices.Application revitApp, ref IList<string> additionalFiles)
      {
         // Roots occupy indices 0 to m_rootModelsCount - 1, because the constructor adds them
         // before any child.
         HashSet<int> globallyDoneNodes = new();
         // For each root node, visit it and add its children with DFS
         for (int rootModelIndex = 0; rootModelIndex < m_rootModelsCount; rootModelIndex++)
         {
            // A cancel request ends the construction, so no further root is expanded.
            if (!AddNode(rootModelIndex, ref globallyDoneNodes, ref handler, revitApp, ref additionalFiles))
            {
               return;
            }
         }
      }

      public string GetAllErrors()
      {
         string errorString = "";
         foreach (TransmissionNode node in m_files)
         {
            AReferencedFile file = node.GetReferencedFile();
            if (file.GetTransmissionStatus() != FileTransmissionStatus.ExcludedByType && file.GetTransmissionStatus() != FileTransmissionStatus.ExcludedByParents)
            {
               if (file.InspectionFailureType == InspectionFailureType.UnableToReadLinks)
               {
                  errorString += "\nFile " + ModelPathUtils.ConvertModelPathToUserVisiblePath(file.GetPath())
                     + ": " + file.InspectionFailureType.ToString();
               }
               if (file.TransmissionFailureType != TransmissionFailureType.NoFailure)
               {
                  errorString += "\nFile " + ModelPathUtils.ConvertModelPathToUserVisiblePath(file.GetPath()) + ": " + file.TransmissionFailureType.ToString();
               }
            }
         }
         return errorString;
      }

      // Implement IEnumerator
      System.Collections.IEnumerator
      System.Collections.IEnumerable.GetEnumerator()
      {
         return GetEnumerator();
      }

      // Only implemented so far for BFS
      public IEnumerator<AReferencedFile>
      GetEnumerator()
      {
         // A node reachable from several parents is yielded once. Files whose nodes cannot be
         // reached from a root are never yielded.
         List<int> seenNodes = new();
         Queue<int> nextNodes = new();

         // first nodes are the main models
         for (int i = 0; i < m_rootModelsCount; i++)
         {
            nextNodes.Enqueue(i);
         }

         while (nextNodes.Count > 0)
         {
            int i = nextNodes.Dequeue();
            if (seenNodes.Contains(i))
            {
               continue;
            }

            TransmissionNode node = m_files[i];
            List<int> childNodeIndices = node.GetChildIndices();
            foreach (int childIdx in childNodeIndices)
            {
               nextNodes.Enqueue(childIdx);
            }
            seenNodes.Add(i);
            yield return node.GetReferencedFile();
         }
      }

      public void ExcludeByType(TransmissionOptions options)
      {
         ICollection<ExternalFileReferenceType> typesToInclude = options.GetIncludedTypes();
         foreach (TransmissionNode node in m_files)
         {
            // Main models always get included
            if (!node.GetReferencedFile().MainModel)
            {
               // Revit jumps through some hoops to give the file types for XREF-like things 
               // (e.g. Dxfs and gbXMLs may be LINKED, etc).  hence the need for this scrub.
               ExternalFileReferenceType type = node.GetReferencedFile().GetFileType();
               if (!typesToInclude.Contains(type))
               {
                  node.GetReferencedFile().SetTransmissionStatus(FileTransmissionStatus.ExcludedByType);
               }
            }
         }
      }

      public void ExcludeParentlessFiles()
      {
         // If a file is now excluded, some of its children might be left hanging.
         // We check as many times as is necessary to clean up
         // all descendants of hanging files.
         bool hangingFileExists = true;
         while (hangingFileExists)
         {
            hangingFileExists = false;
            // Roots are skipped, so they can never become ExcludedByParents.
            for (int i = m_rootModelsCount; i < m_files.Count; i++)
            {
               bool atLeastOneParent = false;
               AReferencedFile ithFile = m_files[i].GetReferencedFile();
               if (ithFile.GetTransmissionStatus() != FileTransmissionStatus.ExcludedByParents && ithFile.GetTransmissionStatus() != FileTransmissionStatus.ExcludedByType)
               {
                  List<int> parentListIdxs = m_files[i].GetParentIndices();
                  foreach (int parentIdx in parentListIdxs)
                  {
                     AReferencedFile parentFile = m_files[parentIdx].GetReferencedFile();
                     if (parentFile.GetTransmissionStatus() != FileTransmissionStatus.ExcludedByParents && parentFile.GetTransmissionStatus() != FileTransmissionStatus.ExcludedByType && parentFile.Included)
                     {
                        atLeastOneParent = true;
                        break;
                     }
                  }
                  if (!atLeastOneParent)
                  {
                     ithFile.SetTransmissionStatus(FileTransmissionStatus.ExcludedByParents);
                     // Excluding one file can leave its children without a live parent, so the
                     // sweep repeats until a pass changes nothing. Each pass excludes at least one
                     // more file or ends the loop, so it finishes within Count passes.
                     hangingFileExists = true;
                  }
               }
            }
         }
      }

      // Not exactly the best solution for this, but it will work 
      public void addAdditionalFiles(List<string> additionFiles)
      {
         TransmissionNode tNode;
         AReferencedFile refNode;

         // New nodes get consecutive indices from tmpCount. This holds because each node is
         // appended just before its index is used.
         int tmpCount = m_files.Count;
         // Additional files are attached to the first main model only.
         foreach (string additional in additionFiles)
         {
            refNode = new AReferencedFile(Autodesk.Revit.DB.ModelPathUtils.ConvertUserVisiblePathToModelPath(additional));
            refNode.AdditionalFile = true;
            tNode = new TransmissionNode(refNode);
            m_files.Add(tNode); // this will append it to the end of the graph...

            // need to make it so it appears as though this is part of the main model so that it shows in the browser etc.
            tNode.AddParent(0);
            m_files[0].AddChild(tmpCount++);
            ModelPath mainPath = m_files[0].GetReferencedFile().GetPath();
            // An earlier entry with the same short name is kept, so a clashing additional file is
            // reported by FileIsDuplicate instead of replacing it.
            if (!m_pathMaps[mainPath].ContainsKey(refNode.GetShortName()))
            {
               m_pathMaps[mainPath].Add(refNode.GetShortName(), refNode.GetPath());
            }
         }

      }

      public override string ToString()
      {
         string graphToString = base.ToString() + " \n";
         foreach (TransmissionNode node in m_files)
         {
            graphToString += node.ToString();
         }
         graphToString += "\n";

         return graphToString;
      }

      /// <summary>
      /// Gets the multiplicity of the given node, based on the number of source models a node contributes to when
      /// multiple output directories are used.
      /// </summary>
      /// <remarks>
      /// A node may be needed as a child of two nodes
      /// </remarks>
      /// <param name="node"></param>
      /// <returns>If we are using multiple directories for output, the number of source models; else, 1.</returns>
      private int getNodeMultiplicity(TransmissionNode node)
      {
         if (!m_options.MultipleOutputDirectories)
         {
            return 1;
         }

         // With multiple output directories, a file shared by k root models is copied k times.
         // Example: a 10 MB link reached from 3 roots adds 30 MB.
         return GetSourceModels(node.GetReferencedFile()).Count();
      }

      private bool ifIncludeNode(TransmissionNode node)
      {
         if (node.GetReferencedFile().GetTransmissionStatus() == FileTransmissionStatus.ExcludedByParents
                   || node.GetReferencedFile().GetTransmissionStatus() == FileTransmissionStatus.ExcludedByType || !node.GetReferencedFile().Included)
         {
            return false;
         }
         return true;
      }
   }

   /// <summary>
   /// An object to represent the user's configuration settings.
   /// </summary>
   public class TransmissionOptions
   {
      string m_baseOutputDirectory;
      ICollection<ExternalFileReferenceType> m_typesToInclude;
      IEnumerable<ModelPath> m_mainModelNames;
      bool m_openAndUpgrade;
      bool m_worksets;
      bool m_purge;
      bool m_sheets;
      SheetOptions m_includeSheetsOptions;
      SheetOptions m_removeSheetsOptions;
      bool m_multipleOutputDirectories;
      bool m_includeDateTime;
      List<string> m_additionalFiles;
      TransmissionViews m_excludedViewsTypes;

      //
      // Constructors 
      //

      /// <summary>
      /// A (crude) full constructor.
      /// </summary>
      /// <param name="mainModelNames">A collection of all model paths to open.</param>
      /// <param name="baseBaseOutputDirectory">A base output directory where transmitted files are sent.  If given multiple model paths which are not siblings, will create subfolders as need be.</param>
      /// <param name="typesToInclude">The configuration; the types of linked files that are included in Transmission.</param>
      /// <param name="openAndUpgrade">Configuration; toggles whether files are opened and upgraded before transmission.</param>
      /// <param name="upgradeSettings">A collection of boolean UpgradeSettings, ignored unless "openAndUpgrade" is set to true.</param>
      /// <param name="excludedViewsTypes">A TransmissionViews object specifying the views types to exclude from transmission</param>
      /// <param name="multipleOutputDirectories">Setting of whether to keep linked file hierarchy or place everything into one base directory.</param>
      public TransmissionOptions(
         IEnumerable<ModelPath> mainModelNames, 
         string baseBaseOutputDirectory, 
         ICollection<ExternalFileReferenceType> typesToInclude, 
         bool openAndUpgrade,
         UpgradeOptions upgradeSettings,
         TransmissionViews excludedViewsTypes, 
         bool multipleOutputDirectories)
      {
         m_baseOutputDirectory = baseBaseOutputDirectory;
         m_typesToInclude = typesToInclude;
         // A null or empty list is replaced by a list with one empty FilePath, so m_mainModelNames
         // is never empty.
         m_mainModelNames = mainModelNames != null && mainModelNames.Any() ? mainModelNames : new List<ModelPath>() { new FilePath("") };
         m_openAndUpgrade = openAndUpgrade;
         m_worksets = upgradeSettings.RemoveWorksets;
         m_purge = upgradeSettings.PurgeUnused;
         m_sheets = upgradeSettings.DeleteSheets;
         // This constructor and the copy constructor set both sheet options. The other
         // constructors leave them at IncludeAllViews.
         m_includeSheetsOptions = upgradeSettings.IncludeSheetsOptions;
         m_removeSheetsOptions = upgradeSettings.RemoveSheetsOptions;
         m_excludedViewsTypes = excludedViewsTypes;
         m_additionalFiles = new List<string>();
         m_includeDateTime = true;
         m_multipleOutputDirectories = multipleOutputDirectories;
      }

      /// <summary>
      /// This partial constructor will build a standard TransmissionOptions object; one that matches the form defaults.
      /// </summary>
      /// <param name="baseOutputDirectory">The sole output directory.</param>
      /// <param name="typesToInclude">The types of links to include.</param>
      public TransmissionOptions(string baseOutputDirectory, ICollection<ExternalFileReferenceType> typesToInclude)
      {
         m_baseOutputDirectory = baseOutputDirectory;
         m_typesToInclude = typesToInclude;
         m_mainModelNames = new List<ModelPath>() { new FilePath("") };
         m_openAndUpgrade = false;
         m_purge = false;
         m_worksets = false;
         m_sheets = false;
         m_excludedViewsTypes = new TransmissionViews();
         m_additionalFiles = new List<string>();
         m_includeDateTime = true;
         m_multipleOutputDirectories = true;
      }

      public TransmissionOptions()
      {
         m_baseOutputDirectory = "";
         m_mainModelNames = new List<ModelPath>() { new FilePath("") };
         // The parameterless constructor includes Revit links, CAD links and raster images.
         m_typesToInclude = new HashSet<ExternalFileReferenceType>();
         m_typesToInclude.Add(ExternalFileReferenceType.RevitLink);
         m_typesToInclude.Add(ExternalFileReferenceType.CADLink);
         m_typesToInclude.Add(ExternalFileReferenceType.RasterImage);
         m_openAndUpgrade = false;
         m_purge = false;
         m_worksets = false;
         m_sheets = false;
         m_excludedViewsTypes = new TransmissionViews();
         m_additionalFiles = new List<string>();
         m_includeDateTime = true;
         m_multipleOutputDirectories = true;
      }

      public TransmissionOptions(TransmissionOptions other)
      {
         m_baseOutputDirectory = other.GetBaseOutputDirectory();
         // The main model list and the included types are shared with other, not copied, so a
         // change through one object shows through both.
         m_mainModelNames = other.GetMainModelNames();
         m_typesToInclude = other.GetIncludedTypes();
         m_openAndUpgrade = other.OpenAndUpgrade;
         m_purge = other.PurgeUnused;
         m_worksets = other.RemoveWorksets;
         m_sheets = other.DeleteSheets;
         m_excludedViewsTypes = other.CustomizedViewTypes;
         m_includeSheetsOptions = other.IncludeSheetsOptions;
         m_removeSheetsOptions = other.RemoveSheetOptions;
         // Additional files are not carried over from other. The copy starts with an empty
         // additional-file list.
         m_additionalFiles = new List<string>();
         m_includeDateTime = other.IncludeDateTime;
         m_multipleOutputDirectories = other.MultipleOutputDirectories;
      }

      // Getters

      public string GetBaseOutputDirectory()
      {
         return m_baseOutputDirectory;
      }

      public ICollection<ExternalFileReferenceType> GetIncludedTypes()
      {
         return m_typesToInclude;
      }

      public override string ToString()
      {
         string c = base.ToString() + "\n";
         c += "MainModelNames: ";
         foreach (ModelPath mainModelName in m_mainModelNames)
         {
            c += string.Format("{0} ", mainModelName);
         }
         c += "\n";
         c += "OutputDirectory: " + m_baseOutputDirectory + "\n";
         c += "IncludedTypes: ";
         foreach (ExternalFileReferenceType type in m_typesToInclude)
         {
            c += type.ToString() + " ";
         }
         return c;
      }
      public IEnumerable<ModelPath> GetMainModelNames()
      {
         return m_mainModelNames;
      }
      public bool OpenAndUpgrade
      {
         get { return m_openAndUpgrade; }
         set { m_openAndUpgrade = value; }
      }

      public bool PurgeUnused
      {
         get { return m_purge; }
         set { m_purge = value; }
      }

      public bool RemoveWorksets
      {
         get { return m_worksets; }
         set { m_worksets = value; }
      }

      public bool DeleteSheets
      {
         get { return m_sheets; }
         set { m_sheets = value; }
      }

      public bool MultipleOutputDirectories
      {
         get { return m_multipleOutputDirectories; }
         set { m_multipleOutputDirectories = value; }
      }

      public static string ServiceVersion { get; set; }
      public SheetOptions SheetOptions
      {
         get
         {
            // Chooses the remove options when DeleteSheets is set and the include options
            // otherwise, so the other set is ignored.
            return m_sheets ? m_removeSheetsOptions : m_includeSheetsOptions;
         }
      }
      public SheetOptions IncludeSheetsOptions
      {
         get { return m_includeSheetsOptions; }
         set { m_includeSheetsOptions = value; }
      }
      public SheetOptions RemoveSheetOptions
      {
         get { return m_removeSheetsOptions; }
         set { m_removeSheetsOptions = value; }
      }

      public bool IncludeDateTime
      {
         get { return m_includeDateTime; }
         set { m_includeDateTime = value; }
      }

      public List<string> AdditionalFiles
      {
         get { return m_additionalFiles; }
         set { m_additionalFiles = value; }
      }

      public TransmissionViews CustomizedViewTypes
      {
         get { return m_excludedViewsTypes; }
         set { m_excludedViewsTypes = value; }
      }

   }
}
