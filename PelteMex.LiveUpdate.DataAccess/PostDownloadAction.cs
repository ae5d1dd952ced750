/*
 * Four choices; None is zero, so an unassigned field defaults to it.
 */
namespace PelteMex.LiveUpdate.DataAccess
{
    public enum PostDownloadAction
    {
        None,
        Show,
        Extract,
        Execute
    }
}
