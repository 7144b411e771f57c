/*
 * Declares the two event delegate types a file downloader uses to report progress changes and
 * completion; each passes the sender plus its matching event-args object.
 */
#region

using NLog;
using Tallavel.Types;
using Tallavel.Utilities.Api;
using System.Net.Http;
using System.Net.Http.Headers;

#endregion

// ReSharper disable once CheckNamespace

namespace Tallavel.Download
{
    public delegate void FileDownloaderProgressChangedEventHandler(object sender, FileDownloaderProgressChangedEventArgs e);

    public delegate void FileDownloaderCompletedEventHandler(object sender, FileDownloaderCompletedEventArgs e);
}
