/*
 * Holds one referenced file, set once by the constructor and then readable only through File.
 */
namespace eTransmitForRevitDB
{
    public class FileEventArgs
    {
        public FileEventArgs(AReferencedFile aFile)
        {
            m_file = aFile;
        }

        public AReferencedFile File
        {
            get { return m_file; }
        }

        private AReferencedFile m_file;
    }
}
