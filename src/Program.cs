/*
 * Reads the command-line arguments, shows the resolved source folder and waits for a confirmation
 * key, then opens the service connection and uploads the folder's files with BatchAttachments. The
 * connection and work item client are stored in static properties of BatchAttachments before
 * MatchWorkItem runs, because that method reads them there. The whole upload is timed and its
 * elapsed time printed, and the program waits for a final key before exiting.
 */
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DevOpsBatchAttachmentTool
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Only the count of arguments is checked here, not their names, so any three arguments
            // pass to the else branch; with any other count only the usage text is printed.
            if (args.Length != 3)
            {
                Console.WriteLine("Invalid number of arguments. Please only enter top level folder");
                Console.WriteLine("Where folder structure is Top Level Folder, Then viewpoint Id, then Response Id, and then screenshots .png or .jpg");
                Console.WriteLine("Please use Slash instead '/' for directories instead of escape characters '\\'");
                Console.WriteLine("If there are any spaces in the json, please use quotes to encompass entire path that way no issues");
                Console.WriteLine("Example of folder structure");
                Console.WriteLine("-- Top Level Folder --");
                Console.WriteLine("  -- 851221_Viewpoint --");
                Console.WriteLine("    -- 740555_Response --");
                Console.WriteLine("      -- Img 03/29/2021 --");
                Console.WriteLine("        -- EXTREME Side back angle _ D6 00 56.10% Z1 54.60% _ D6 00 EXT 2 .png --");
                Console.WriteLine("          -- EXTREME Side back angle _ D6 00 56.10% Z1 54.60% _ D6 00 EXT 3 .png --");
                Console.WriteLine("            -- EXTREME Side back angle _ D6 00 EXT 56.10% Z1 54.60% _ D6 00 EXT 4 .png --");
                Console.WriteLine("          -- EXTREME Side back angle _ D6 00 EXT 56.10% Z1 54.60% _ D6 00 EXT 5 .png --");
                Console.WriteLine("        -- EXTREME Side back angle _ D6 00 EXT 56.10% Z1 54.60% _ D6 00 EXT .png --");
                Console.WriteLine("      -- Img 03/25/2021 --");
                Console.WriteLine("        -- EXTREME Side back angle _ D6 00 EXT 56.10% Z1 54.60% _ D6 00 EXT 2 .png --");
                Console.WriteLine("        -- EXTREME Side back angle _ D6 00 EXT 56.10% Z1 54.60% _ D6 00 EXT 3 .png --");
                Console.WriteLine("        -- EXTREME Side back angle _ D6 00 EXT 56.10% Z1 54.60% _ D6 00 EXT 4 .png --");
                Console.WriteLine("        -- EXTREME Side back angle _ D6 00 EXT 56.10% Z1 54.60% _ D6 00 EXT 5 .png --");
                Console.WriteLine("-- Top Level Folder --");
                Console.WriteLine("  -- 808220_Viewpoint --");
                Console.WriteLine("    -- 741392_Response --");
                Console.WriteLine("      -- Img 03/30/2021 --");
                Console.WriteLine("        -- Data Driven Acceptance - 6165 - Battering acceptance [new data] front angle Max Pix LATERAL KNEE abduction NEAR NC to Low NOM with 3850N shear.png --");
            }
            else
            {
                // Each argument is found by its name followed by '=' and its value is the text between the first
                // and second '='. A missing source gives null, which DirectoryInfo rejects with an
                // exception.
                var source = args.FirstOrDefault(x => x.StartsWith("source="))?.Split("=")[1];
                var directory = new DirectoryInfo(source);
                // nameof gives the literal text "FullName", not the path, so this line reads
                // "Total FullName to be uploaded: ..." followed by the full path.
                var printedOutDirectory = $"Total {nameof(directory.FullName)} to be uploaded: {directory.FullName}";
                Console.WriteLine($"Your source being uploaded: {source}");
                // Each backslash in the printed path is doubled, so a path such as C:\a\b is shown
                // as C:\\a\\b.
                Console.WriteLine(printedOutDirectory.Replace("\\","\\\\"));

                // This first key press is read and discarded; it only pauses so the printed paths
                // can be checked before the question appears.
                Console.ReadKey();
                Console.WriteLine($"Are you sure you would like to upload all files for {directory.FullName}. Response 1 for yes 0 for no");
                var confirmation = Console.ReadKey();
                Console.WriteLine(Environment.NewLine);
                // Only the key '1' starts the upload; every other key, including '0', goes to the
                // quitting branch.
                if (confirmation.KeyChar == '1')
                {
                    var url = args.FirstOrDefault(x => x.StartsWith("url="))?.Split("=")[1];
                    if (url is not null)
                    {
                        // Double quotes left around the value by the shell are removed, so a value
                        // given as url="..." is passed without them.
                        url = url.Replace("\"", "");
                    }

                    var personalAccessToken = args.FirstOrDefault(x => x.StartsWith("personalAccessToken="))?.Split("=")[1];
                    if (personalAccessToken is not null)
                    {
                        personalAccessToken = personalAccessToken.Replace("\"", "");
                    }

                    // These static properties must be set before MatchWorkItem is called, since it
                    // queries and updates work items through them; url or token may still be null
                    // here if their arguments were absent.
                    BatchAttachments._connection = Common.GetConnection(url, personalAccessToken);
                    BatchAttachments._witClient = BatchAttachments._connection.GetClient<WorkItemTrackingHttpClient>();

                    var stopWatch = new Stopwatch();
                    stopWatch.Start();

                    var attachments = new BatchAttachments();
                    attachments.MatchWorkItem(source);
                    // Elapsed is read while the watch is still running and covers the whole
                    // MatchWorkItem call, including every query, upload and work item update.
                    Console.WriteLine($"Total elapsed time: { stopWatch.Elapsed}");
                    stopWatch.Stop();
                }
                else
                {
                    Console.WriteLine("Quitting application");
                }
                Console.WriteLine("Please press any key to exit");
                Console.ReadKey();
            }
        }
    }
}
