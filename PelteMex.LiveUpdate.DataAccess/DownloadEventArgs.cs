/*
 * Carries the data for every DownloadManager event in one type. Each constructor fits one
 * situation: it fills the fields it knows and leaves the rest at zero, null, false or empty.
 * Values are set only at construction and are read-only afterwards.
 */
using System;
using System.ComponentModel;
using System.Net;

namespace PelteMex.LiveUpdate.DataAccess
{
    public class DownloadEventArgs : EventArgs
    {
        private string fileName;
        private long bytesReceived;
        private long totalBytesToReceive;
        private int progressPercentage;
        private int failedCount;
        private int successCount;
        private object userState;
        private bool cancelled;
        private Exception error;

        public string FileName
        {
            get {return fileName;}
        }
        public long BytesReceived
        {
            get { return bytesReceived; }
        }
        public long TotalBytesToReceive
        {
            get { return totalBytesToReceive; }
        }
        public int ProgressPercentage
        {
            get { return progressPercentage; }
        }
        public int SuccessCount
        {
            get { return successCount; }
        }
        public int FailedCount
        {
            get { return failedCount; }
        }
        public bool Cancelled
        {
            get { return cancelled; }
        }
        public Exception Error
        {
            get { return error; }
        }
        public object UserState
        {
            get { return userState; }
        }

        /// <summary>
        /// Used for file-started events. Because the parameter is object, passing a FileToDownload
        /// selects this overload, and the file becomes UserState.
        /// </summary>
        public DownloadEventArgs(object userState)
        {
            this.fileName = String.Empty;
            this.bytesReceived = 0;
            this.totalBytesToReceive = 0;
            this.progressPercentage = 0;
            this.failedCount = 0;
            this.successCount = 0;
            this.userState = userState;
            this.cancelled = false;
            this.error = null;
        }
        /// <summary>
        /// Used for the end-of-batch event, where only the success and failure counts carry
        /// meaning.
        /// </summary>
        public DownloadEventArgs(int successCount, int failedCount)
        {
            this.fileName = String.Empty;
            this.bytesReceived = 0;
            this.totalBytesToReceive = 0;
            this.progressPercentage = 0;
            this.failedCount = failedCount;
            this.successCount = successCount;
            this.userState = null;
            this.cancelled = false;
            this.error = null;
        }
        /// <summary>
        /// Copies UserState, Cancelled and Error from a WebClient completion, or from one
        /// DownloadManager builds itself. Subscribers get the file and its outcome; byte counts
        /// stay zero.
        /// </summary>
        public DownloadEventArgs(AsyncCompletedEventArgs e)
        {
            this.fileName = String.Empty;
            this.bytesReceived = 0;
            this.totalBytesToReceive = 0;
            this.progressPercentage = 0;
            this.failedCount = 0;
            this.successCount = 0;
            this.userState = e.UserState;
            this.cancelled = e.Cancelled;
            this.error = e.Error;
        }
        /// <summary>
        /// Copies byte counts and percentage from a WebClient progress report; Cancelled stays
        /// false and Error stays null.
        /// </summary>
        public DownloadEventArgs(DownloadProgressChangedEventArgs e)
        {
            this.fileName = String.Empty;
            this.bytesReceived = e.BytesReceived;
            this.totalBytesToReceive = e.TotalBytesToReceive;
            this.progressPercentage = e.ProgressPercentage;
            this.failedCount = 0;
            this.successCount = 0;
            this.userState = e.UserState;
            this.cancelled = false;
            this.error = null;
        }

    }
}
