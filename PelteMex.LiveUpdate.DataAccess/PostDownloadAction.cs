namespace PelteMex.LiveUpdate.DataAccess
{
    public enum PostDownloadAction
    {
        /// <summary>
        /// Zero value, so an unset action means the download is left untouched.
        /// </summary>
        None,
        Show,
        Extract,
        Execute,

        // Nomi usati dal client (UpdaterMain): note di rilascio da mostrare, installer da eseguire
        SHOW_AFTER_DOWNLOAD = Show,
        RUN_AFTER_DOWNLOAD = Execute
    }
}
