using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;

using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.ApplicationServices;

namespace eTransmitForRevitDB
{
    /// <summary>
    /// A node in an eTransmit graph, representing a file that may be referenced or reference something else.
    /// </summary>
    public class AReferencedFile
    {
        /// <summary>
        /// The path to this file. 
        /// </summary>
        private ModelPath m_path;
        
        /// <summary>
        /// The ExternalFileReference that refers to this file, provided this file is not the origin.
        /// </summary>
        private ExternalFileReference m_efr;

        /// <summary>
        /// Whether or not this file is the origin file for a transmission operation.
        /// </summary>
        private bool m_isMainModel;

        /// <summary>
        /// The status of the transmission for this file. Used to indicate whether the transmission has not 
        /// been tried, has succeeded, or has failed.
        /// </summary>
        private FileTransmissionStatus m_fileTransmissionStatus;
        
        /// <summary>
        /// The failure types encountered for this file.
        /// </summary>
        private TransmissionFailureType m_transmissionFailureType;
        /// <summary>
        /// Inspection and upgrade results are kept apart from the copy result. New instances start
        /// at NoFailure and UpgradeNotSelected.
        /// </summary>
        private InspectionFailureType m_inspectionFailureType;
        private UpgradeFailureType m_upgradeFailureType;
        
        /// <summary>
        /// Whether or not this file is included in eTransmit.
        /// </summary>
        private bool m_included;
        
        /// <summary>
        /// The size of the file on disk.
        /// </summary>
        private long m_size;

        /// <summary>
        /// When true, the file is copied but its links are not rewritten, even if it is a Revit
        /// link.
        /// </summary>
        private bool m_ifAddition;

        public override string ToString()
        {
            String result = base.ToString() + " \n";
            result += "isMainModel=" + m_isMainModel.ToString() + " ";
            result += "isIncluded=" + m_included.ToString() + " ";
            result += "path=" + ModelPathUtils.ConvertModelPathToUserVisiblePath(m_path) + " ";
            result += "type=" + GetFileType().ToString() + " ";
            result += "fileTransmissionStatus=" + m_fileTransmissionStatus.ToString() + " ";
            result += "transmissionFailureType=" + m_transmissionFailureType.ToString() + " ";
            result += "upgradeFailureType=" + m_upgradeFailureType.ToString() + " ";
            result += "inspectionFailureType=" + m_inspectionFailureType.ToString() + " ";
            result += "\n";
            return result;
        }

        /// <summary>
        /// Constructor for AReferencedFile given a ModelPath.
        /// </summary>
        /// <param name="path">The path to the main model.</param>
        public AReferencedFile(ModelPath path)
        {
            // Nothing references the main model, so m_efr stays null and GetFileType reports a
            // Revit link.
            m_path = path;
            m_isMainModel = true;
            m_fileTransmissionStatus = FileTransmissionStatus.NotTried;
            m_transmissionFailureType = TransmissionFailureType.NoFailure;
            m_upgradeFailureType = UpgradeFailureType.UpgradeNotSelected;
            m_inspectionFailureType = InspectionFailureType.NoFailure;
            m_included = true;
            // The size is read only here, at construction. Later changes on disk or server are not
            // picked up.
            CalculateFileSize();
        }

        /// <summary>
        /// Constructor for AReferencedFile given an ExternalFileReference as well as the parent ModelPath.
        /// </summary>
        /// <param name="efr">An external file reference found inside the model.</param>
        /// <param name="parentPath">The ModelPath to the model that contains the reference.</param>
        public AReferencedFile(ExternalFileReference efr, ModelPath parentPath)
        {
            m_efr = efr;

            // Absolute and server references already hold a usable path. Content references need
            // their absolute form. Relative ones are resolved against the folder of the model that
            // holds the reference.
            switch (efr.PathType)
            {
                case PathType.Absolute:
                case PathType.Server:
                    m_path = efr.GetPath();
                    break;
                case PathType.Content:
                    m_path = efr.GetAbsolutePath();
                    break;
                case PathType.Relative:
                    m_path = eTransmit.GetUnrelativizedPath(efr.GetPath(), parentPath);
                    break;
            }


            m_isMainModel = false;
            m_fileTransmissionStatus = FileTransmissionStatus.NotTried;
            m_transmissionFailureType = TransmissionFailureType.NoFailure;
            m_upgradeFailureType = UpgradeFailureType.UpgradeNotSelected;
            m_inspectionFailureType = InspectionFailureType.NoFailure;
            m_included = true;
            CalculateFileSize();
        }

        /// <summary>
        /// Fills m_size from the disk or, for server models, from the Revit Server admin REST
        /// service. Every failure leaves the size at 0, so 0 means unknown as well as empty.
        /// </summary>
        private void CalculateFileSize()
        {
            if (m_path.ServerPath)
            {
                string serverName = m_path.CentralServerPath;
                String Path = ModelPathUtils.ConvertModelPathToUserVisiblePath(m_path);
                String Prefix = "RSN://" + serverName;
                int PrefixStrLength = Prefix.Length + 1;
                Path = Path.Remove(0, PrefixStrLength);

                string FileName = System.IO.Path.GetFileName(Path);
                string FileFolderPath = System.IO.Path.GetDirectoryName(Path);
                // The service separates folder levels with '|'. GetDirectoryName returns
                // backslashes, so "Proj\Sub" becomes "Proj|Sub".
                FileFolderPath = FileFolderPath.Replace('\\', '|');

                string serverAddr = string.Format("http://{0}/RevitServerAdminRESTService{1}/AdminRESTService.svc/", serverName, TransmissionOptions.ServiceVersion);
                Uri serverAddress = new Uri(serverAddr);

                System.Net.HttpWebRequest httpReq = null;
                try
                {
                    // This queries the folder's contents rather than the model itself. The size is
                    // picked out by file name below.
                    httpReq = System.Net.WebRequest.Create(new Uri(serverAddress, FileFolderPath + "/contents")) as HttpWebRequest;
                }
                catch (NotSupportedException)
                {
                    m_size = 0;
                    return;
                }

                httpReq.Method = "GET";
                // The timeout is in milliseconds: 180000 is three minutes.
                httpReq.Timeout = 180000;
                // The admin service expects these identifying headers. Each lookup sends a new
                // operation GUID.
                httpReq.Headers.Add("User-Name", "eTransmit add-in");
                httpReq.Headers.Add("User-Machine-Name", System.Environment.MachineName);
                httpReq.Headers.Add("Operation-GUID", Guid.NewGuid().ToString());
                httpReq.Headers.Add("API-Version", "1.0");

                try
                {
                    // Disposed when the block is left, also when reading fails, so the connection
                    // is released.
                    using HttpWebResponse httpResp = httpReq.GetResponse() as HttpWebResponse;

                    StreamReader respStreamReader = new StreamReader(httpResp.GetResponseStream());
                    string jSonResp = respStreamReader.ReadToEnd();
                    httpResp.Close();

                    MemoryStream respMemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(jSonResp));
                    DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(FolderOnServer));

                    FolderOnServer folder = (FolderOnServer)jsonSerializer.ReadObject(respMemoryStream);

                    if (folder != null)
                    {
                        // CompareTo is case- and culture-sensitive. If no entry matches, the size
                        // stays 0. If several match, the last one wins.
                        foreach (FileOnServer fileInfoOnServer in folder.Models)
                        {
                            if (fileInfoOnServer.Name.CompareTo(FileName) == 0)
                            {
                                m_size = fileInfoOnServer.ModelSize;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // GetResponse throws for error status codes, so HTTP errors end up here along
                    // with network and JSON failures.
                    m_size = 0;
                }
            }
            else
            {
                try
                {
                    // A missing file or a malformed path gives size 0 instead of letting the
                    // constructor throw.
                    FileInfo fileInfo = new FileInfo(ModelPathUtils.ConvertModelPathToUserVisiblePath(m_path));
                    m_size = fileInfo.Length;
                }
                catch (Exception)
                {
                    m_size = 0;
                }
            }
        }

        /// <summary>
        /// Returns the ModelPath to this file.
        /// </summary>
        /// <returns>A ModelPath to this file.</returns>
        public ModelPath GetPath()
        {
            return m_path;
        }

        /// <summary>
        /// Whether or not this file is the main model (origin) for a transmission operation.
        /// </summary>
        public bool MainModel
        {
            get
            {
                return m_isMainModel;
            }
        }

        /// <summary>
        /// Get the filename component of this file's path.
        /// </summary>
        /// <returns>The filename as a string.</returns>
        public String GetShortName()
        {
            return GetShortName(GetPath());
        }

        /// <summary>
        /// Get the full path to this file as a string.
        /// </summary>
        /// <returns>The full path as a string.</returns>
        public String GetLongName()
        {
            return ModelPathUtils.ConvertModelPathToUserVisiblePath(GetPath());
        }

        /// <summary>
        /// Get the filename component of a ModelPath, for the sake of consistency 
        /// between GetShortName() and GetLongName().
        /// </summary>
        /// <param name="modelPath">The ModelPath to a file.</param>
        /// <returns>The filename as a string.</returns>
        public static String GetShortName(ModelPath modelPath)
        {
            return System.IO.Path.GetFileName(ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath));
        }

        /// <summary>
        /// Get the full path to a ModelPath as a string, for the sake of consistency 
        /// between GetShortName() and GetLongName().
        /// </summary>
        /// <param name="modelPath">The ModelPath to a directory.</param>
        /// <returns>The full path as a string.</returns>
        public static String GetLongName(ModelPath modelPath)
        {
            return ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);
        }


        /// <summary>
        /// Retrieve the type of an ExternalFileReference that references this file.  If this file is the origin, returns a Revit link type.
        /// </summary>
        /// <returns>The type of the external file reference that refers to this file.</returns>
        public ExternalFileReferenceType GetFileType()
        {
            // Reporting the origin as a Revit link lets TransmitOneFile rewrite the main model's
            // links the same way as a linked model's.
            if (m_efr != null)
            {
                return m_efr.ExternalFileReferenceType;
            }
            else
            {
                return ExternalFileReferenceType.RevitLink;
            }
        }

        /// <summary>
        /// Check or set whether this file is included in a transmission operation.
        /// </summary>
        public bool Included
        {
            get
            {
                return m_included;
            }
            set
            {
                // The main model can never be excluded.
                if(m_isMainModel && value == false) {
                    throw new System.InvalidOperationException("The main model must be included");
                }
                // Once a file has succeeded, it can't be un-included.
                if (m_fileTransmissionStatus == FileTransmissionStatus.Succeeded && value == false) {
                    throw new System.InvalidOperationException("Cannot un-include a file that has already been transmitted");
                }
                m_included = value;
            }
        }

        /// <summary>
        /// Get the status of this file for a transmission operation.
        /// </summary>
        /// <returns>The transmission status for this file.</returns>
        public FileTransmissionStatus GetTransmissionStatus()
        {
            return m_fileTransmissionStatus;
        }

        /// <summary>
        /// Set the transmission status of a file.  Internal to the assembly.
        /// </summary>
        /// <param name="status">The new status of the file.</param>
        internal void SetTransmissionStatus(FileTransmissionStatus status) {
            m_fileTransmissionStatus = status;
        }


        /// <summary>
        /// Check or set the failure type of a transmission operation, if any, on this file.
        /// </summary>
        public TransmissionFailureType TransmissionFailureType {
            get {
                return m_transmissionFailureType;
            }
            set {
                m_transmissionFailureType = value;
            }
        }

        public UpgradeFailureType UpgradeFailureType {
            get {
                return m_upgradeFailureType;
            }
            set {
                m_upgradeFailureType = value;
            }
        }

        public InspectionFailureType InspectionFailureType {
            get {
                return m_inspectionFailureType;
            }
            set {
                m_inspectionFailureType = value;
            }
        }
        /// <summary>
        /// Get the size of the file as it is on disk.
        /// </summary>
        public long Size
        {
            get
            {
                return m_size;
            }
        }

        public static bool StringIsServerFile(String serverString)
        {
            return ModelPathUtils.IsValidUserVisibleFullServerPath(serverString);
        }

        /// <summary>
        /// Check or set whether this file is transmitted as an additional file rather than as a reference.
        /// </summary>
        public bool AdditionalFile
        {
            get
            {
                return m_ifAddition;
            }
            set
            {
                m_ifAddition = value;
            }
        }

        /// <summary>
        /// Returns the ExternalFileReference that refers to this file.
        /// </summary>
        /// <returns>The ExternalFileReference of this file, or null for the origin.</returns>
        public ExternalFileReference getFileReference()
        {
            return m_efr;
        }
    }

    ///
    /// Contains info about one folder only, including the folders inside that folder, but NOT the .rvt files inside of that folder
    ///
    [DataContract]
    public class InsideOfOneFolder
    {
        [DataMember]
        public String Name { get; protected set; }

        [DataMember]
        public bool HasContents { get; protected set; }
    }

    /// Info from JSON about one FILE on a Revit server.
    [DataContract]
    public class FileOnServer
    {
        /// <summary>
        /// No DataMember names are given, so property names must match the server's JSON keys
        /// exactly. Protected setters let the serializer fill them while callers only read.
        /// </summary>
        [DataMember]
        public String Name { get; protected set; }

        [DataMember]
        public long ModelSize { get; protected set; }

    } // end of class FileOnServer

    ///
    /// JSON data structure about all FILES inside of a specific FOLDER in a Revit server
    ///
    [DataContract]
    public class FolderOnServer
    {
        [DataMember]
        public String Path { get; protected set; }

        [DataMember]
        public List<InsideOfOneFolder> Folders { get; protected set; } // Next level of folders

        /// <summary>
        /// Models lists the files in the folder. Subfolders come separately in Folders.
        /// </summary>
        [DataMember]
        public List<FileOnServer> Models { get; protected set; }

    } // end of class FolderOnServer

    ///
    /// Contains info of the modification date of a specific folder on the server
    ///
    [DataContract]
    public class FolderDateStructure
    {
        [DataMember]
        public String DateModified { get; protected set; }

    } // end of class FolderDateStructure

    ///
    /// Contains a single item's info about a model in Revit server from JSON.
    ///
    [DataContract]
    public class HistoryItem
    {
        [DataMember]
        public String Date { get; protected set; }

    } // end of class HistoryItem

    ///
    /// Contains JSON data regarding a file's history
    ///
    [DataContract]
    public class FileHistory
    {
        [DataMember]
        public List<HistoryItem> Items { get; protected set; }

    } // end of class FileHistory
}
