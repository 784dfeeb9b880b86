/*
 * Records a file's transmission outcome, including two kinds of exclusion.
 */
namespace eTransmitForRevitDB
{
    public enum FileTransmissionStatus
    {
        NotTried,
        Succeeded,
        Failed,
        ExcludedByType,
        ExcludedByParents
    }
}
