/*
 * Seven named outcome values; LatestVersion comes first, so it is the default zero value.
 */
namespace PelteMex.LiveUpdate.DataAccess
{
    public enum CheckResponse
    {
        LatestVersion,
        NewerVersionAvailable,
        UserAllowed,
        UserRejected,
        ValidData,
        InvalidData,
        CommunicationError
    }
}
