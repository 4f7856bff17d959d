using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class SortTests
    {
        static string Run(params string[] args)
        {
            // Sort.exe must sit beside the test assembly and runs under mono.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sort.exe");
            // Arguments are joined with spaces, so callers quote each path.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process p = Process.Start(info))
            {
                // Output is read to the end before waiting, or a full pipe could block the child
                // forever.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void SortsFileInPlaceByKeyAndDropsBlankLines()
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, new[] { "delta=4", "alpha=1", "", "charlie=3", "bravo=2" });

            Run("\"" + file + "\"");

            Assert.Equal(new[] { "alpha=1", "bravo=2", "charlie=3", "delta=4" }, File.ReadAllLines(file));
        }

        [Fact]
        public void SecondArgumentReceivesTheSortedLinesAndInputStays()
        {
            string input = Path.GetTempFileName();
            string output = Path.GetTempFileName();
            string[] lines = { "b=2", "a=1" };
            File.WriteAllLines(input, lines);

            Run("\"" + input + "\"", "\"" + output + "\"");

            Assert.Equal(lines, File.ReadAllLines(input));
            Assert.Equal(new[] { "a=1", "b=2" }, File.ReadAllLines(output));
        }

        [Fact]
        public void MissingFilePrintsFileNotFoundAndChangesNothing()
        {
            // The folder starts empty, so any file Sort creates would show up.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);

            Assert.Equal("File Not Found", Run("\"" + Path.Combine(dir, "none.txt") + "\"").Trim());
            // With no argument at all, Sort prints the same message.
            Assert.Equal("File Not Found", Run().Trim());
            Assert.Empty(Directory.GetFileSystemEntries(dir));
        }
    }
}
