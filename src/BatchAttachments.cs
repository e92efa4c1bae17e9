using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using System;
using System.IO;
using System.Text.RegularExpressions;


namespace DevOpsBatchAttachmentTool
{
    public partial class BatchAttachments
    {
        public string _source;
        public string _url;
        public string _personalAccessToken;
        public static VssConnection _connection { get; set; }
        public int TotalFiles { get; set; }
        public static WorkItemTrackingHttpClient _witClient { get; set; }

        /// <summary>
        /// The goal of this function is to go through a high level directory one level deep.
        /// If there are links to other directories, go through that also, which match the AzDO work item id. If there is no work item ID, it will print a warning and then move onto the next directory.
        /// This function prints the path where it is uploaded to and how many files. The goal with the printing is to verify manually that this has been uploaded correctly.
        /// </summary>
        /// <param name="source"></param>
        public void MatchWorkItem(string source)
        {
            // The same pattern matches both top-level and response folders. It is tested against
            // the full path and gives only the digits before '_' in the path's last folder name.
            var viewpointIDRegex = BatchAttachments.FolderIdRegex();
            foreach (string directory in Directory.GetDirectories(source))
            {
                if (viewpointIDRegex.IsMatch(directory))
                {
                    var viewPointID = viewpointIDRegex.Match(directory).Value;
                    var fileCount = 0;
                    // Single quotes are doubled so the ID stays inside the WIQL string literal.
                    // Every bug whose title contains the ID is returned, most recently changed
                    // first.
                    var workItems = _witClient.QueryByWiqlAsync(new()
                    {
                        Query = $"SELECT [System.Id] FROM workitems WHERE [System.Title] CONTAINS '{viewPointID.Replace("'", "''")}' AND [Work Item Type] CONTAINS 'Bug' ORDER BY [System.ChangedDate] DESC",
                    }).Result.WorkItems;
                    // Every file in the folder is attached to every matching bug. Two bugs and
                    // three files make six uploads. With no matching bug, nothing is uploaded and
                    // no summary is printed.
                    foreach (var workItem in workItems)
                    {
                        foreach (string file in Directory.GetFiles(directory))
                        {
                            // A new upload is made per work item, so the same file is stored once
                            // for each bug it is attached to.
                            AttachmentReference attachmentReference = Common.UploadAttachment(_connection, file, _url, _personalAccessToken);

                            var workItemUpdate = new JsonPatchDocument
                            {
                                new JsonPatchOperation()
                                {
                                    // "-" in the path appends to the end of the relations array,
                                    // so existing attachments are kept.
                                    Operation = Operation.Add,
                                    Path = "/relations/-",
                                    Value = new
                                    {
                                        rel = "AttachedFile",
                                        url = attachmentReference.Url
                                    }
                                }
                            };

                            // Blocking wait. A failed update throws and ends the whole run, and
                            // later folders are not processed.
                            _witClient.UpdateWorkItemAsync(workItemUpdate, workItem.Id).Wait();
                            Console.WriteLine($"Work Item {workItem.Id} attached file {file}");
                            // Counts attachments, not distinct files.
                            TotalFiles++;
                            fileCount++;
                        }
                        // fileCount is not reset between work items, so with several bugs this
                        // total is cumulative for the folder.
                        Console.WriteLine($"Uploaded {fileCount} Screenshots to {viewPointID}");
                        Console.WriteLine("_________________________________________________");
                    }
                    // Response folders are walked even when the parent folder matched no bug. Only
                    // this one extra level is read, because GetFiles does not recurse.
                    foreach (string subdirectory in Directory.GetDirectories(directory))
                    {
                        if (viewpointIDRegex.IsMatch(subdirectory))
                        {
                            var responseId = viewpointIDRegex.Match(subdirectory).Value;
                            // Reset so each response folder reports its own count.
                            fileCount = 0;
                            var subWorkItems = _witClient.QueryByWiqlAsync(new()
                            {
                                Query = $"SELECT [System.Id] FROM workitems WHERE [System.Title] CONTAINS '{responseId.Replace("'", "''")}' AND [Work Item Type] CONTAINS 'Bug' ORDER BY [System.ChangedDate] DESC",
                            }).Result.WorkItems;
                            foreach (var subWorkItem in subWorkItems)
                            {
                                foreach (string subFile in Directory.GetFiles(subdirectory))
                                {
                                    AttachmentReference attachmentReference = Common.UploadAttachment(_connection, subFile, _url, _personalAccessToken);

                                    var workItemUpdate = new JsonPatchDocument
                                    {
                                        new JsonPatchOperation()
                                        {
                                            Operation = Operation.Add,
                                            Path = "/relations/-",
                                            Value = new
                                            {
                                                rel = "AttachedFile",
                                                url = attachmentReference.Url
                                            }
                                        }
                                    };

                                    _witClient.UpdateWorkItemAsync(workItemUpdate, subWorkItem.Id).Wait();
                                    Console.WriteLine($"Work Item {subWorkItem.Id} attached file {subFile}");
                                    TotalFiles++;
                                    fileCount++;
                                }
                                Console.WriteLine($"Uploaded {fileCount} Screenshots to {responseId}");
                                Console.WriteLine("_________________________________________________");
                            }
                        }
                        else
                        {
                            // A non-matching subfolder is reported and skipped, and the loop
                            // continues.
                            Console.WriteLine($"ERROR: No matching response folder for {subdirectory}");
                        }
                    }
                }
                else
                {
                    Console.WriteLine($"ERROR: No matching viewpoint folder for {directory}");
                }
            }
            // Sum of attachments across all folders in this run.
            Console.WriteLine($"Uploaded {TotalFiles} Screenshot to AzDO");
        }

        // The ID of a folder: the digits that begin the last folder name of a path, before its '_'.
        [GeneratedRegex(@"(?<=[/\\])\d+(?=_[^/\\]*$)")]
        private static partial Regex FolderIdRegex();

    }
}
