// A plain stand-in for an Azure DevOps organisation, which cannot be reached here. It holds the
// work items of a JSON file in memory and answers the REST calls that the tool makes, under one
// organisation path segment: WIQL queries, attachment uploads and relation updates.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DevOpsServer
{
    public record Relation(string Rel, string Url);

    public record WiqlRequest(string Query);

    public record PatchOperation(string Op, string Path, Relation Value);

    public class WorkItem
    {
        public int Id { get; set; }
        public string Type { get; set; }
        public string Title { get; set; }
        public DateTime ChangedDate { get; set; }
        public List<Relation> Relations { get; } = new();
    }

    public static partial class Program
    {
        // Usage: dotnet run --project stubs/DevOpsServer -- workitems.json --urls http://127.0.0.1:5080
        public static void Main(string[] args)
        {
            var workItems = JsonSerializer.Deserialize<List<WorkItem>>(File.ReadAllText(args[0]), JsonSerializerOptions.Web);
            Start(workItems, args[1..]).WaitForShutdown();
        }

        public static WebApplication Start(List<WorkItem> workItems, string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            // Its own change lines are what a person reads, not a line for each request.
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();
            var attachments = new ConcurrentDictionary<Guid, (string FileName, byte[] Bytes)>();

            // Any token is taken; a request whose Basic authorization carries none is refused.
            app.Use(async (context, next) =>
            {
                var authorization = context.Request.Headers.Authorization.ToString();
                var token = authorization.StartsWith("Basic ")
                    ? Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..])).Split(':', 2).ElementAtOrDefault(1)
                    : null;
                if (string.IsNullOrEmpty(token))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                await next();
            });

            app.MapPost("/{org}/_apis/wit/wiql", (string org, WiqlRequest wiql, HttpRequest request) =>
            {
                // Only [Field] CONTAINS 'text' clauses are read, all treated as AND whatever else
                // the query says, and the results always sort by ChangedDate, newest first, unlike
                // Azure DevOps, which evaluates the full WIQL, including OR and ORDER BY.
                var clauses = Clause().Matches(wiql.Query);
                var found = workItems
                    .Where(w => clauses.All(c => Field(w, c.Groups[1].Value).Contains(c.Groups[2].Value.Replace("''", "'"), StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(w => w.ChangedDate);
                return new { workItems = found.Select(w => new { id = w.Id, url = $"{BaseUrl(request, org)}/workItems/{w.Id}" }) };
            });

            app.MapPost("/{org}/_apis/wit/attachments", async (string org, string fileName, HttpRequest request) =>
            {
                using var bytes = new MemoryStream();
                await request.Body.CopyToAsync(bytes);
                var id = Guid.NewGuid();
                attachments[id] = (fileName, bytes.ToArray());
                return new { id, url = $"{BaseUrl(request, org)}/attachments/{id}" };
            });

            app.MapGet("/{org}/_apis/wit/attachments/{id}", (Guid id) =>
                attachments.TryGetValue(id, out var attachment) ? Results.Bytes(attachment.Bytes) : Results.NotFound());

            app.MapPatch("/{org}/_apis/wit/workitems/{id}", (int id, List<PatchOperation> operations) =>
            {
                var workItem = workItems.FirstOrDefault(w => w.Id == id);
                if (workItem is null)
                {
                    return Results.NotFound();
                }
                // Any operation other than add to /relations/- is skipped silently, and the reply
                // carries only the id, unlike Azure DevOps, which applies every patch operation
                // and returns the updated work item.
                foreach (var operation in operations.Where(o => o.Op == "add" && o.Path == "/relations/-"))
                {
                    lock (workItem)
                    {
                        workItem.Relations.Add(operation.Value);
                    }
                    var file = Guid.TryParse(operation.Value.Url.Split('/')[^1], out var attachmentId) && attachments.TryGetValue(attachmentId, out var attachment)
                        ? $"{attachment.FileName} ({attachment.Bytes.Length} bytes)"
                        : operation.Value.Url;
                    Console.WriteLine($"Work item {id}: added {operation.Value.Rel} {file}");
                }
                return Results.Ok(new { id });
            });

            app.Start();
            return app;
        }

        private static string BaseUrl(HttpRequest request, string org) => $"{request.Scheme}://{request.Host}/{org}/_apis/wit";

        // The fields that the tool's query names.
        private static string Field(WorkItem workItem, string name) => name switch
        {
            "System.Title" => workItem.Title,
            "Work Item Type" => workItem.Type,
            _ => throw new BadHttpRequestException($"Unknown field [{name}]"),
        };

        // [Field] CONTAINS 'text', where '' stands for '.
        [GeneratedRegex(@"\[([^\]]+)\] CONTAINS '((?:[^']|'')*)'", RegexOptions.IgnoreCase)]
        private static partial Regex Clause();
    }
}
