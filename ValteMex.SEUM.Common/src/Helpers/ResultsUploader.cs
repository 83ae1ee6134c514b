/*
 * Uploads a file asynchronously to one fixed HTTPS endpoint through a WebClient and exposes that
 * client's completion and progress events as its own. Event subscriptions attach directly to the
 * current client, so a client recreated by UploadFileAsync after Dispose starts with no handlers.
 */
using System;
using System.Net;
using ValteMex.Logging;

namespace ValteMex.SEUM.Common.Helpers
{
    public class ResultsUploader : IDisposable
    {
        private static readonly Log log = new Log();

        private const string Address = @"https://results.example/Toolset/ResultHandler.ashx";

        private WebClient client = new WebClient();

        public event UploadFileCompletedEventHandler UploadComplete
        {
            add
            {
                this.client.UploadFileCompleted += value;
            }
            remove
            {
                this.client.UploadFileCompleted -= value;
            }
        }

        public event UploadProgressChangedEventHandler ProgressChanged
        {
            add
            {
                client.UploadProgressChanged += value;
            }
            remove
            {
                client.UploadProgressChanged -= value;
            }
        }

        public void UploadFileAsync(String path)
        {
            if (client == null)
            {
                client = new WebClient();
            }

            // Returns at once; a second call while an upload is still pending throws, since
            // WebClient runs one operation at a time.
            client.UploadFileAsync(new Uri(Address), path);
        }

        public void Cancel()
        {
            if (client != null)
            {
                client.CancelAsync();
            }
        }

        public void Dispose()
        {
            if (client != null)
            {
                // Cancels a pending upload before disposal; nulling the field makes a second
                // Dispose do nothing.
                this.Cancel();
                client.Dispose();
                client = null;
            }
        }
    }
}
