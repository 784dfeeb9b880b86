// A plain stand-in of the host CAD application's API (model paths), not the host's own code.
using System;
using System.IO;
using Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A path to a model: a file path as written, or a server path whose user-visible form is
    /// RSN://server/path.
    /// </summary>
    public class ModelPath
    {
        private readonly string m_userVisiblePath;
        private readonly string m_server;
        private readonly string m_pathOnServer;

        public ModelPath(string path)
        {
            m_userVisiblePath = path;
        }

        protected ModelPath(string server, string pathOnServer)
        {
            m_server = server;
            m_pathOnServer = pathOnServer;
            m_userVisiblePath = ModelPathUtils.ServerPrefix + server + "/" + pathOnServer;
        }

        public bool ServerPath
        {
            get { return m_server != null; }
        }

        public string CentralServerPath
        {
            get { return m_server ?? ""; }
        }

        public bool Empty
        {
            get { return string.IsNullOrEmpty(m_userVisiblePath); }
        }

        public int Compare(ModelPath other)
        {
            return string.CompareOrdinal(m_userVisiblePath, other.m_userVisiblePath);
        }

        public override string ToString()
        {
            return m_userVisiblePath;
        }

        /// <summary>
        /// The file on disk that holds the model; a missing one throws. Server models live under
        /// the folder that REVIT_SERVER_ROOT names; an unset root or a missing server model throws
        /// a RevitServerException.
        /// </summary>
        internal string GetFileOnDisk()
        {
            if (!ServerPath)
            {
                if (!File.Exists(m_userVisiblePath))
                {
                    throw new Autodesk.Revit.Exceptions.ApplicationException("No file at " + m_userVisiblePath);
                }
                return m_userVisiblePath;
            }
            string root = Environment.GetEnvironmentVariable("REVIT_SERVER_ROOT");
            if (string.IsNullOrEmpty(root))
            {
                throw new RevitServerException("REVIT_SERVER_ROOT names no server root for " + m_userVisiblePath);
            }
            string file = Path.Combine(root, m_pathOnServer);
            if (!File.Exists(file))
            {
                throw new RevitServerException("The server holds no model " + m_userVisiblePath);
            }
            return file;
        }
    }

    public class FilePath : ModelPath
    {
        public FilePath(string path)
            : base(path)
        {
        }
    }

    public class ServerPath : ModelPath
    {
        public ServerPath(string server, string path)
            : base(server, path)
        {
        }
    }

    public static class ModelPathUtils
    {
        internal const string ServerPrefix = "RSN://";

        public static string ConvertModelPathToUserVisiblePath(ModelPath path)
        {
            return path.ToString();
        }

        public static ModelPath ConvertUserVisiblePathToModelPath(string path)
        {
            if (!path.StartsWith(ServerPrefix, StringComparison.Ordinal))
            {
                return new FilePath(path);
            }
            string rest = path.Substring(ServerPrefix.Length);
            int slash = rest.IndexOf('/');
            return slash < 0 ? new ServerPath(rest, "") : new ServerPath(rest.Substring(0, slash), rest.Substring(slash + 1));
        }

        /// <summary>
        /// True for RSN://server/path with both a server and a path.
        /// </summary>
        public static bool IsValidUserVisibleFullServerPath(string path)
        {
            ModelPath modelPath = ConvertUserVisiblePathToModelPath(path);
            return modelPath.ServerPath && modelPath.CentralServerPath.Length > 0
                && path.Length > ServerPrefix.Length + modelPath.CentralServerPath.Length + 1;
        }
    }
}
