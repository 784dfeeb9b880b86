// A plain stand-in of the host CAD application's API (its exceptions), not the host's own code.
namespace Autodesk.Revit.Exceptions
{
    /// <summary>
    /// The base of every exception the stand-in throws.
    /// </summary>
    public class ApplicationException : System.Exception
    {
        public ApplicationException(string message)
            : base(message)
        {
        }
    }

    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message)
            : base(message)
        {
        }
    }

    public class FileAccessException : ApplicationException
    {
        public FileAccessException(string message)
            : base(message)
        {
        }
    }

    public class FileArgumentAlreadyExistsException : ApplicationException
    {
        public FileArgumentAlreadyExistsException(string message)
            : base(message)
        {
        }
    }

    public class RevitServerException : ApplicationException
    {
        public RevitServerException(string message)
            : base(message)
        {
        }
    }

    public class CentralModelContentionException : ApplicationException
    {
        public CentralModelContentionException(string message)
            : base(message)
        {
        }
    }
}
