/*
 * Choices after a file error: skip it, retry it, or abort the remaining files.
 */
namespace eTransmitForRevitDB
{
    public enum ErrorHandlerResult
    {
        SkipThisFile,
        RetryThisFile,
        AbortRemainingFiles
    }

  
}
