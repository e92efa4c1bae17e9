using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using System;
using System.IO;

namespace DevOpsBatchAttachmentTool
{
    public static class Common
    {
        /// <summary>
        /// Connects to the organisation at url with the personal access token and an empty user name.
        /// </summary>
        public static VssConnection GetConnection(string url, string personalAccessToken)
        {
            return new VssConnection(new Uri(url), new VssBasicCredential(string.Empty, personalAccessToken));
        }

        /// <summary>
        /// Uploads the file's bytes under its file name. The connection already carries the url and token.
        /// </summary>
        public static AttachmentReference UploadAttachment(VssConnection connection, string file, string url, string personalAccessToken)
        {
            using var uploadStream = File.OpenRead(file);
            return connection.GetClient<WorkItemTrackingHttpClient>().CreateAttachmentAsync(uploadStream, Path.GetFileName(file)).Result;
        }
    }
}
