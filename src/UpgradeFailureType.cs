/*
 * Lists outcomes of an upgrade attempt, from not selected or not needed to success, general
 * failure or a failed step.
 */
namespace eTransmitForRevitDB
{
    public enum UpgradeFailureType
    {
        UpgradeNotSelected,
        UpgradeNotNeeded,
        UpgradeSucceeded,
        UpgradeFailed,
        UnableToOpenDocument,
        UnableToSaveDocument,
        UnableToCloseDocument,
        UnableToPurgeUnused,
        UnableToDeleteBackups,
        UnableToDeleteSheets,
        UnableToDeleteViewsNotOnSheets
    }
}
