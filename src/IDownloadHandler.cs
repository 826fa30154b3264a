/*
 * Declares a contract for downloading strings and files, both as calls taking a userState and as
 * Task-returning calls, with completion and byte progress reported through three events and two
 * progress objects.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace GameLauncherCore
{
    public delegate void DownloadStringCompletedEventHandler(bool completed, Exception error, string result, object userState);
    public delegate void DownloadFileCompletedEventHandler(bool completed, Exception error, string fileName, object userState);
    public delegate void DownloadProgressChangedEventHandler(string fileName, long bytesReceived, long totalBytesToReceive);

    /// <summary>
    /// Has no access modifier, so unlike the public handler below it is internal to the assembly.
    /// </summary>
    interface IDownloadListener
    {
        void DownloadedBytes(long bytes);
    }

    public interface IDownloadHandler
    {
        event DownloadStringCompletedEventHandler OnDownloadStringComplete;
        event DownloadFileCompletedEventHandler OnDownloadFileComplete;
        event DownloadProgressChangedEventHandler OnDownloadFileProgressChange;

        string DownloadedFilePath { get; set; }
        string DownloadedFilename { get; set; }
        DownloadProgress Progress { get; set; }
        DownloadProgress GlobalProgress { get; set; }

        /// <summary>
        /// The object userState taken here has the same type as the last parameter of both
        /// completion delegates.
        /// </summary>
        void DownloadString(string url, object userState);
        Task<string> DownloadStringAsync(string url);
        FileInfo DownloadFile(string url, string path, object userState);
        Task<FileInfo> DownloadFileAsync(string url, string path);
        void Cancel();
    }
}
