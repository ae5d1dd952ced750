/*
 * Delegate signature for handlers that take a sender and DownloadEventArgs data.
 */
namespace PelteMex.LiveUpdate.DataAccess
{
    public delegate void DownloadEventHandler(object sender, DownloadEventArgs e);
}
