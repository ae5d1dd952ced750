namespace PelteMex.LiveUpdate.DataAccess
{
    /// <summary>
    /// One enum mixes update-check outcomes with user consent and data validity results.
    /// </summary>
    public enum CheckResponse
    {
        LatestVersion,
        NewerVersionAvailable,
        UserAllowed,
        UserRejected,
        ValidData,
        InvalidData,
        CommunicationError,

        // Nomi usati dal client (UpdaterMain) per gli stessi esiti, nello stesso ordine
        EXIST_NO_UPDATE = LatestVersion,
        EXIST_NEWER_VERSION = NewerVersionAvailable,
        LOGIN_SUCCESSFUL = UserAllowed,
        LOGIN_REJECTED = UserRejected,
        SUCCESS_GET_UPDATES = ValidData,
        FAIL_GET_UPDATES = InvalidData,
        CHECK_FAILED = CommunicationError
    }
}
