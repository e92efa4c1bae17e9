/*
 * Runs the tool against the in-process test server. One test checks the usage text that a wrong
 * argument count prints. The other builds a temporary folder tree, points the static connection
 * and client of BatchAttachments at the server and runs MatchWorkItem. It then reads each work
 * item's relations back over HTTP to see which file contents were attached.
 */
using DevOpsBatchAttachmentTool;
using DevOpsServer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Xunit;

namespace DevOpsBatchAttachmentTool.Tests
{
    // One class, so the tests that swap Console.Out run one at a time.
    public class ProgramTests
    {
        /// <summary>
        /// The original writer is restored in finally, so an action that throws still leaves later
        /// tests writing to the real console.
        /// </summary>
        private static string CaptureConsole(Action action)
        {
            var output = new StringWriter();
            var original = Console.Out;
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return output.ToString();
        }

        [Fact]
        public void Main_WithOtherThanThreeArguments_PrintsUsage()
        {
            var output = CaptureConsole(() => DevOpsBatchAttachmentTool.Program.Main(new[] { "source=a", "url=b" }));

            Assert.StartsWith("Invalid number of arguments. Please only enter top level folder", output);
            Assert.Contains("  -- 851221_Viewpoint --", output);
        }

        [Fact]
        public void MatchWorkItem_AttachesEachFolderFileToEachBugWithItsId()
        {
            // A random temp folder keeps each run's tree apart; top holds a viewpoint folder, with
            // two files, a response folder and a Notes folder, plus a Misc folder that matches
            // nothing.
            var top = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "Screenshots 2021", "top");
            var viewpoint = Path.Combine(top, "851221_Viewpoint");
            var response = Path.Combine(viewpoint, "740555_Response");
            Directory.CreateDirectory(response);
            Directory.CreateDirectory(Path.Combine(viewpoint, "Notes"));
            Directory.CreateDirectory(Path.Combine(top, "Misc"));
            File.WriteAllText(Path.Combine(viewpoint, "front.png"), "front");
            File.WriteAllText(Path.Combine(viewpoint, "side.png"), "side angle");
            File.WriteAllText(Path.Combine(response, "back.png"), "back");
            var workItems = JsonSerializer.Deserialize<List<WorkItem>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "workitems.json")), JsonSerializerOptions.Web);
            // Port 0 lets the system pick a free port, which server.Urls then reports; the /org
            // suffix fills the organisation segment that every server route needs.
            using var server = DevOpsServer.Program.Start(workItems, new[] { "--urls", "http://127.0.0.1:0" });
            var url = server.Urls.Single() + "/org";

            var attachments = new BatchAttachments();
            var output = CaptureConsole(() =>
            {
                // These are static fields, so they are set here before MatchWorkItem runs and stay
                // set for anything that runs after it.
                BatchAttachments._connection = Common.GetConnection(url, "token");
                BatchAttachments._witClient = BatchAttachments._connection.GetClient<WorkItemTrackingHttpClient>();
                attachments.MatchWorkItem(top);
            });

            var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(":token")));
            // Each relation's URL is fetched with the same Basic token and the contents are
            // sorted, so the order of the uploads doesn't matter.
            string[] Attached(int id) => workItems.Single(w => w.Id == id).Relations
                .Select(r => { Assert.Equal("AttachedFile", r.Rel); return http.GetStringAsync(r.Url).Result; })
                .Order().ToArray();
            // Work items 1 and 2 each get both viewpoint files, 3 gets none and 4 gets back.png,
            // so TotalFiles is 2 + 2 + 1 = 5.
            Assert.Equal(new[] { "front", "side angle" }, Attached(1));
            Assert.Equal(new[] { "front", "side angle" }, Attached(2));
            Assert.Empty(Attached(3));
            Assert.Equal(new[] { "back" }, Attached(4));
            Assert.Equal(5, attachments.TotalFiles);
            Assert.Contains($"ERROR: No matching viewpoint folder for {Path.Combine(top, "Misc")}", output);
            Assert.Contains($"ERROR: No matching response folder for {Path.Combine(viewpoint, "Notes")}", output);
            // Deletes the random folder two levels above top, along with everything under it.
            Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(top)), true);
        }
    }
}
