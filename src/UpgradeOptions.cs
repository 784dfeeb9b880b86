/*
 * Holds the choices for upgrading a document: remove worksets, purge unused elements, delete
 * sheets. It also keeps two sheet-view settings, and SheetOptions exposes only the one that
 * matches DeleteSheets.
 */
namespace eTransmitForRevitDB
{
     public class UpgradeOptions
    {
         bool m_deleteWorksets;
         bool m_purgeUnused;
         bool m_deleteSheets;
         SheetOptions m_includeSheetsOptions;
         /// <summary>
         /// Neither sheet field is set in the constructor, so both start at the enum default,
         /// IncludeAllViews.
         /// </summary>
         SheetOptions m_removeSheetsOptions;

        public UpgradeOptions()
        {
            // All three switches start off, so a fresh instance asks for no cleanup.
            m_deleteWorksets = false;
            m_purgeUnused = false;
            m_deleteSheets = false;
        }

        public bool RemoveWorksets
        {
            get
            {
                return m_deleteWorksets;
            }
            set
            {
                m_deleteWorksets = value;
            }
        }

        public bool PurgeUnused
        {
            get
            {
                return m_purgeUnused;
            }

            set
            {
                m_purgeUnused = value;
            }
        }

        public bool DeleteSheets
        {
            get
            {
                return m_deleteSheets;
            }

            set
            {
                m_deleteSheets = value;
            }
        }

        public SheetOptions SheetOptions
        {
            get
            {
                // With DeleteSheets true and RemoveSheetsOptions set to OnlyViewsOnSheets, this
                // returns OnlyViewsOnSheets whatever IncludeSheetsOptions holds; with DeleteSheets
                // false, it returns IncludeSheetsOptions.
                if (m_deleteSheets)
                    return m_removeSheetsOptions;
                else
                    return m_includeSheetsOptions;
            }
        }

        public SheetOptions IncludeSheetsOptions
        {
            get
            {
                return m_includeSheetsOptions;
            }
            set
            {
                m_includeSheetsOptions = value;
            }
        }

        public SheetOptions RemoveSheetsOptions
        {
            get
            {
                return m_removeSheetsOptions;
            }
            set
            {
                m_removeSheetsOptions = value;
            }
        }
    }
}
