// Stands in for the Azure DevOps .NET client packages (Microsoft.TeamFoundationServer.Client,
// Microsoft.VisualStudio.Services.Client), which no registry here serves. It holds only the
// members that the tool calls and makes their calls to the Azure DevOps REST API (api-version=7.1).
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Microsoft.VisualStudio.Services.Common
{
    public class VssBasicCredential(string userName, string password)
    {
        internal AuthenticationHeaderValue Header { get; } =
            new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{userName}:{password}")));
    }
}

namespace Microsoft.VisualStudio.Services.WebApi
{
    public class VssConnection(Uri baseUrl, VssBasicCredential credentials)
    {
        public T GetClient<T>() => (T)Activator.CreateInstance(typeof(T), baseUrl, credentials);
    }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch
{
    /// <summary>
    /// Only Add is defined in this stub, unlike the real Operation enum, which also has Remove,
    /// Replace, Move, Copy and Test.
    /// </summary>
    public enum Operation { Add }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch.Json
{
    public class JsonPatchOperation
    {
        public Operation Operation { get; set; }
        public string Path { get; set; }
        public object Value { get; set; }
    }

    public class JsonPatchDocument : List<JsonPatchOperation> { }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models
{
    public class Wiql { public string Query { get; set; } }
    public class WorkItemReference { public int Id { get; set; } }
    public class WorkItemQueryResult { public IEnumerable<WorkItemReference> WorkItems { get; set; } }
    public class AttachmentReference { public string Url { get; set; } }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi
{
    public class WorkItemTrackingHttpClient(Uri baseUrl, VssBasicCredential credentials)
    {
        private static readonly HttpClient http = new();
        // The url keeps its path, which may name an organisation.
        private readonly string witUrl = baseUrl.AbsoluteUri.TrimEnd('/') + "/_apis/wit/";

        public Task<WorkItemQueryResult> QueryByWiqlAsync(Wiql wiql) =>
            SendAsync<WorkItemQueryResult>(HttpMethod.Post, "wiql", JsonContent.Create(new { query = wiql.Query }));

        public Task<AttachmentReference> CreateAttachmentAsync(Stream uploadStream, string fileName) =>
            SendAsync<AttachmentReference>(HttpMethod.Post, $"attachments?fileName={Uri.EscapeDataString(fileName)}",
                new StreamContent(uploadStream) { Headers = { ContentType = new("application/octet-stream") } });

        /// <summary>
        /// This stub's task gives no result, unlike the real UpdateWorkItemAsync, which returns the
        /// updated WorkItem.
        /// </summary>
        public Task UpdateWorkItemAsync(JsonPatchDocument document, int id) =>
            SendAsync<JsonElement>(HttpMethod.Patch, $"workitems/{id}", JsonContent.Create(
                document.Select(o => new { op = o.Operation.ToString().ToLowerInvariant(), path = o.Path, value = o.Value }),
                new MediaTypeHeaderValue("application/json-patch+json")));

        private async Task<T> SendAsync<T>(HttpMethod method, string path, HttpContent content)
        {
            using var request = new HttpRequestMessage(method, $"{witUrl}{path}{(path.Contains('?') ? '&' : '?')}api-version=7.1") { Content = content };
            request.Headers.Authorization = credentials.Header;
            using var response = await http.SendAsync(request);
            // A failing status throws HttpRequestException in this stub, where the real client
            // raises its own service exception types.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>();
        }
    }
}
