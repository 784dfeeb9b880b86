/*
 * Event handler signature for a file-removed event, using plain EventArgs.
 */
using System;

namespace eTransmitForRevitDB
{
    public delegate void FileRemovedHandler(object sender, System.EventArgs e);
}
