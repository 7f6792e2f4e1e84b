/*
 * Runs TCPSPConsole.dll under dotnet as a separate process and reads the lines it prints. The
 * shipped-settings test runs it in the build output folder. The other tests use CopyWithSettings
 * to copy that folder into a per-instance temporary folder, edit TCPSPConsole.dll.config there and
 * start the copy. xUnit creates a new instance for each test, so each test has its own folder,
 * which Dispose deletes.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TCPSerialProxy.Tests
{
    // The built console program, started as a user starts it, with its shipped settings or a changed copy of them.
    public class ConsoleTests : IDisposable
    {
        static string built = AppContext.BaseDirectory;
        /// <summary>
        /// A fresh GUID keeps the folders of parallel or repeated tests apart.
        /// </summary>
        string folder = Path.Combine(Path.GetTempPath(), "TCPSPConsole-" + Guid.NewGuid().ToString("N"));

        static Process StartConsole(string folder)
        {
            // dotnet resolves the relative dll name against the working directory, so the folder
            // chooses which copy and settings file run. Output is redirected so the tests can read
            // it.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "TCPSPConsole.dll") { WorkingDirectory = folder, RedirectStandardOutput = true };
            return Process.Start(start);
        }

        // A copy of the built program whose settings have each text from replaced by the text after it.
        string CopyWithSettings(params string[] fromTo)
        {
            foreach (string file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(folder, Path.GetRelativePath(built, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            string settings = Path.Combine(folder, "TCPSPConsole.dll.config");
            string text = File.ReadAllText(settings);
            // Arguments come in pairs of search text and replacement. Assert.Contains fails the
            // test when the shipped settings lack the search text, so a stale pattern cannot
            // silently leave the settings unchanged. Replace changes every occurrence.
            for (int i = 0; i < fromTo.Length; i += 2)
            {
                Assert.Contains(fromTo[i], text);
                text = text.Replace(fromTo[i], fromTo[i + 1]);
            }
            File.WriteAllText(settings, text);
            return folder;
        }

        public void Dispose()
        {
            // The check is needed because the shipped-settings test never creates the folder.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        [Fact]
        public void StartsFromTheShippedSettings()
        {
            using Process console = StartConsole(built);
            // The program keeps listening, so it is killed in finally even when an assertion
            // fails.
            try
            {
                Assert.Equal("Socket bound to 127.0.0.1", console.StandardOutput.ReadLine());
                Assert.Equal("Listening on port 5000", console.StandardOutput.ReadLine());
            }
            finally { console.Kill(); }
        }

        /// <summary>
        /// The first case swaps every "None" value for an invalid one; the second removes the
        /// tcp.port entry. Either must make the program print the error and exit within 20 seconds.
        /// </summary>
        [Theory]
        [InlineData("value=\"None\"", "value=\"Nothing\"")]
        [InlineData("<add key=\"tcp.port\" value=\"5000\" />", "")]
        public void BrokenSettingsPrintTheErrorAndEnd(string from, string to)
        {
            using Process console = StartConsole(CopyWithSettings(from, to));
            Assert.True(console.WaitForExit(20000), "the program did not end");
            Assert.StartsWith("Unable to Load Settings: ", console.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void BindingThatIsNoAddressBindsToAnyAddress()
        {
            using Process console = StartConsole(CopyWithSettings("\"127.0.0.1\"", "\"localhost\"", "\"5000\"", "\"" + Net.FreePort() + "\""));
            try { Assert.Equal("Socket bound to any IP.", console.StandardOutput.ReadLine()); }
            finally { console.Kill(); }
        }
    }
}
