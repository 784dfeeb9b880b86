/*
 * Event handler signature for a file-added event carrying a FileEventArgs.
 */
namespace eTransmitForRevitDB
{
    public delegate void FileAddedHandler(object sender, FileEventArgs e);
}
