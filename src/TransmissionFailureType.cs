/*
 * Reasons a file transmission failed, or NoFailure when it succeeded.
 */
namespace eTransmitForRevitDB
{
    public enum TransmissionFailureType
    {
        NoFailure,
        InsufficientDiskSpace,
        FileAlreadyExists,
        FileCouldNotBeCopied,
        FilePredatesR2012,
        RevitServerError,
        UnknownError,
        DirectoryNotWritable,
        FileNotFound,
        /// <summary>
        /// Set explicitly to 10, so value 9 is unused and RevitServerFileInUse becomes 11.
        /// </summary>
        UnableToRepathLinks = 10,
        RevitServerFileInUse
    }
}
