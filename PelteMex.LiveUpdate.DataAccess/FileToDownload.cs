using System;
using System.IO;

namespace PelteMex.LiveUpdate.DataAccess
{
    /// <summary>
    /// Descrive un file da scaricare attraverso cliente FTP
    /// </summary>
    public struct FileToDownload
    {

        /// <summary>
        /// Posizione in coda
        /// </summary>
        public int QueuePosition;
        /// <summary>
        /// Descrizione del file da descaricare
        /// </summary>
        public string Description;

        /// <summary>
        /// URL sorgente del file 
        /// </summary>
        public string FileUrl;

        /// <summary>
        /// Codice Hash del file da verificare
        /// </summary>
        public string FileHash;

        /// <summary>
        /// Path su disco dove salvare il file
        /// </summary>
        public string DownloadPath;

        /// <summary>
        /// Path temporaneo utilizzato per il salvataggio del file
        /// </summary>
        public string TempFilePath;

        /// <summary>
        /// Action da svolgere a fronte del download di questo file
        /// </summary>
        public PostDownloadAction Action;

        /// <summary>
        /// Istanza di stato associata a questo file
        /// </summary>
        public object DownloadInfo;

        /// <summary>
        /// Path file sul cassetto locale . Per usarlo serve che il campo DownloadPath sia stato valorizzato
        /// </summary>
        public string FilePath
        {
            // The path is joined by plain concatenation, so DownloadPath must end with a directory
            // separator; for example "C:\\dl\\" plus "a.zip" gives "C:\\dl\\a.zip", while "C:\\dl"
            // gives "C:\\dla.zip".
            get { return this.DownloadPath + Path.GetFileName(this.FileUrl); }
        }

        /// <summary>
        /// Costruttore completo
        /// </summary>
        public FileToDownload(string fileUrl, string fileHash, string fileDescription, string downloadPath, PostDownloadAction action, object downloadInfo)
        {
            // This overload places the file at queue position 0; use the other constructor to set
            // a position.
            this.QueuePosition = 0;
            this.Description = fileDescription;
            this.FileUrl = fileUrl;
            this.FileHash = fileHash;
            this.DownloadPath = downloadPath;
            // TempFilePath starts empty in both constructors and is filled in later, outside the
            // constructor.
            this.TempFilePath = string.Empty;
            this.DownloadInfo = downloadInfo;
            this.Action = action;
        }

        /// <summary>
        /// Costruttore completo
        /// </summary>
        public FileToDownload(int sequence, string fileUrl, string fileHash, string fileDescription, string downloadPath, PostDownloadAction action, object downloadInfo)
        {
            this.QueuePosition = sequence;
            this.Description = fileDescription;
            this.FileUrl = fileUrl;
            this.FileHash = fileHash;
            this.DownloadPath = downloadPath;
            this.TempFilePath = string.Empty;
            this.DownloadInfo = downloadInfo;
            this.Action = action;
        }
    }
}
