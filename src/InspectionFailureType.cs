/*
 * Reasons inspecting a file could fail, or NoFailure when it succeeded.
 */
namespace eTransmitForRevitDB
{
    public enum InspectionFailureType
    {
        NoFailure,
        RevitServerError,
        FileNotFound,
        UnableToReadLinks,
        RevitServerFileInUse
    }
}
