/*
 * Which views to keep: all, only those on sheets, or chosen types.
 */
namespace eTransmitForRevitDB
{
  public enum SheetOptions
    {
        IncludeAllViews,
        OnlyViewsOnSheets,
        SelectTypes
    }
}
