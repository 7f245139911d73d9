/*
 * Runs the built program as a separate process on job files written to a temporary folder, serves
 * its downloads from a local TestServer, and drives its dialogs by window title through xdotool.
 * Each test writes a job file, starts the program, then alternates WaitFor and Click until the
 * process exits, and finally checks the downloaded bytes and the response file the program leaves
 * beside the job. The process, server and folder belong to one test instance and are released in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SWSPDWN.Tests
{
    /// <summary>
    /// Runs the built SWSPDWN.exe the way its caller does, on the display the tests run under, and
    /// answers its windows with xdotool. The tests of this class run one at a time, so only one
    /// copy of the program shows windows at once.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Upper bound for any single wait; WaitFor fails the test once this much time has passed
        /// without its condition holding.
        /// </summary>
        static readonly TimeSpan Patience = TimeSpan.FromSeconds(90);

        /// <summary>
        /// Content served as a.bin; at 300000 bytes it is large enough to arrive in more than one
        /// read.
        /// </summary>
        static readonly byte[] First = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
        static readonly byte[] Second = Enumerable.Range(0, 1000).Select(i => (byte)(i * 3)).ToArray();

        /// <summary>
        /// The server answers only these two names with 200; any other name, such as gone.bin, gets
        /// a 404.
        /// </summary>
        readonly TestServer server = new TestServer(new Dictionary<string, byte[]> { { "a.bin", First }, { "b.bin", Second } });
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Process process;

        public ProgramTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // A test that fails while a dialog is still open leaves the program running, so it is
            // killed before its folder is removed.
            if (process != null && !process.HasExited)
            {
                process.Kill();
            }
            server.Dispose();
            // Recursive, so the downloads, job file and response file are deleted with the folder.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void DownloadsEveryListedFile()
        {
            // The empty middle line checks that blank lines between entries are skipped rather
            // than reported as failures.
            Start(WriteJob("\"" + server.Url("a.bin") + "\" \"" + Dest("a.bin") + "\"", "", "\"" + server.Url("b.bin") + "\" \"" + Dest("b.bin") + "\""));

            WaitFor(() => process.HasExited, "the program to end without a dialog");
            Assert.Equal(0, process.ExitCode);
            Assert.Equal(First, File.ReadAllBytes(Dest("a.bin")));
            Assert.Equal(Second, File.ReadAllBytes(Dest("b.bin")));
            Assert.Equal(new[]
            {
                "Download 'a.bin' Downloaded Successfully to " + Dest("a.bin"),
                "Download 'b.bin' Downloaded Successfully to " + Dest("b.bin"),
            }, File.ReadAllLines(Dest("smtdownResult.txt")));

            // Blank lines alone list nothing to download, and the program still ends cleanly.
            Start(WriteJob("", " "));
            // Start replaces process, and the job file and response file are overwritten, so this
            // run is checked on its own.
            WaitFor(() => process.HasExited, "the program to end without a dialog");
            Assert.Equal(0, process.ExitCode);
            Assert.Empty(File.ReadAllText(Dest("smtdownResult.txt")));
        }

        [Fact]
        public void DownloadsThroughTheProxyNamedBesideTheInputFile()
        {
            // The proxy file sits beside job.txt and points at the test server, which then
            // receives the request as a proxy would.
            File.WriteAllText(Dest("smtproxy.smt"), "ProxyAddress=127.0.0.1\r\nPortAddress=" + server.Port + "\r\n");
            // The .invalid host cannot be resolved, so b.bin can only arrive if the request goes
            // through the proxy.
            Start(WriteJob("\"http://files.invalid/b.bin\" \"" + Dest("b.bin") + "\""));

            WaitFor(() => process.HasExited, "the program to end without a dialog");
            Assert.Equal(Second, File.ReadAllBytes(Dest("b.bin")));
            // A request made through a proxy carries the absolute URL in its request line;
            // TestServer still serves it because it takes the name after the last slash.
            Assert.Contains("GET http://files.invalid/b.bin HTTP/1.1", server.Requests);
        }

        [Fact]
        public void ReportsAFailedDownloadAfterTheGoodOnes()
        {
            Start(WriteJob("\"" + server.Url("b.bin") + "\" \"" + Dest("b.bin") + "\"", "\"" + server.Url("gone.bin") + "\" \"" + Dest("gone.bin") + "\""));

            WaitFor(() => Shown("Download failed"), "the Download failed box");
            Click("OK", () => process.HasExited);
            string[] lines = File.ReadAllLines(Dest("smtdownResult.txt"));
            Assert.Equal("Download 'b.bin' Downloaded Successfully to " + Dest("b.bin"), lines[0]);
            Assert.StartsWith("Download 'gone.bin' *FAILED*, Reason: ", lines[1]);
            Assert.Contains("404", lines[1]);
            Assert.StartsWith("Unexpected error(s) occurred", lines[2]);
        }

        [Fact]
        public void RejectsBadInput()
        {
            // No argument: the caller is told to use the EvviRio software.
            Start();
            WaitFor(() => Shown("Error"), "the Error box");
            Click("OK", () => process.HasExited);
            // The exit code is read back as an unsigned byte on some platforms, so an exit of -1
            // can show as 255; casting to sbyte turns 255 back into -1.
            Assert.Equal(-1, (sbyte)process.ExitCode);

            // The reason for a line that cannot be downloaded reaches the response file.
            Start(WriteJob("\"files/a.bin\" \"" + Dest("a.bin") + "\""));
            WaitFor(() => Shown("Download failed"), "the Download failed box");
            Click("OK", () => process.HasExited);
            Assert.Contains("is missing or not valid.", File.ReadAllText(Dest("smtdownResult.txt")));

            string missing = Path.Combine(folder, "missing");
            Start(WriteJob("\"" + server.Url("a.bin") + "\" \"" + Path.Combine(missing, "a.bin") + "\""));
            WaitFor(() => Shown("Download failed"), "the Download failed box");
            Click("OK", () => process.HasExited);
            Assert.Contains("Destination directory '" + missing + "' does not exist", File.ReadAllText(Dest("smtdownResult.txt")));
        }

        [Fact]
        public void CancelAsksThenStopsEveryDownload()
        {
            // The server never answers "hang", so the download stays in progress until it is
            // cancelled.
            Start(WriteJob("\"" + server.Url("hang") + "\" \"" + Dest("hang.bin") + "\""));
            WaitFor(() => server.Requests.Count == 1, "the download to start");

            // Answered No, the window stays and the download goes on.
            Click("Cancel", () => Shown("SWSPDWN"));
            Click("No", () => !Shown("SWSPDWN"));
            Assert.True(Shown("Downloading"));
            Assert.False(process.HasExited);

            Click("Cancel", () => Shown("SWSPDWN"));
            Click("Yes", () => Shown("Download aborted"));
            Click("OK", () => process.HasExited);
            Assert.Equal("Download aborted at the users' request.", File.ReadAllLines(Dest("smtdownResult.txt")).Single());
        }

        string Dest(string name)
        {
            return Path.Combine(folder, name);
        }

        string WriteJob(params string[] lines)
        {
            File.WriteAllLines(Dest("job.txt"), lines);
            return Dest("job.txt");
        }

        void Start(params string[] args)
        {
            string exe = typeof(ProxyDetails).Assembly.Location;
            // Every argument is quoted so paths that contain spaces reach the program whole; with
            // no arguments only the assembly path is passed.
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false });
        }

        static void WaitFor(Func<bool> condition, string what)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < Patience, "waited in vain for " + what);
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Clicks the visible window of that name, a button, until the condition holds.
        /// </summary>
        static void Click(string name, Func<bool> until)
        {
            WaitFor(() =>
            {
                // Only the first id is used when several windows share the name; an empty result
                // means the window is not visible yet, so this round only waits.
                string id = Find(name).Split('\n')[0];
                if (id.Length > 0)
                {
                    // Moves the pointer 5 pixels into the button and clicks, since xdotool targets
                    // windows by id rather than by control.
                    Xdotool("mousemove --window " + id + " 5 5 click 1");
                }
                // Gives the click time to take effect before the condition is checked; if it has
                // not, the next round clicks again.
                Thread.Sleep(500);
                return until();
            }, "a click on " + name + " to take effect");
        }

        static bool Shown(string title)
        {
            return Find(title).Length > 0;
        }

        /// <summary>
        /// The ids of the visible windows with exactly that name, one a line.
        /// </summary>
        static string Find(string name)
        {
            // The ^ and $ anchors make the name match exactly, so looking for "Download failed"
            // does not also match a longer title.
            return Xdotool("search --onlyvisible --name \"^" + name + "$\"");
        }

        static string Xdotool(string arguments)
        {
            using (Process xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                // Standard output is read to its end before waiting for exit; the trimmed result
                // is empty when nothing matched.
                string output = xdotool.StandardOutput.ReadToEnd();
                xdotool.WaitForExit();
                return output.Trim();
            }
        }
    }
}
