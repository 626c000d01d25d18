/*
 * Tests the installer classes of InstallClassVideo.dll and ScreenAgentSvc.exe by running
 * InstallerHost.exe under mono as a child process and checking what it leaves on disk. Each test
 * gets a unique folder with a codec target directory and a temp subfolder, passes the target as
 * /TargetDir, and deletes the folder in Dispose. The install cases check how the SET PATH line of
 * the Autoexec.bat file is rewritten; the uninstall case checks that line and which files remain
 * in the target directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the installer classes through the installer host, in a folder of their own, where
    /// PlaybackIns finds its Autoexec.bat as the file named "C:\Autoexec.bat".
    /// </summary>
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "installer-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string codec;
        private readonly string autoexec;

        public InstallerTests()
        {
            codec = Path.Combine(dir, "codec");
            autoexec = Path.Combine(dir, @"C:\Autoexec.bat");
            Directory.CreateDirectory(Path.Combine(codec, "temp"));
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string Host(params string[] args)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // Every argument, the host's path too, is wrapped in quotes so paths stay whole.
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(bin, "InstallerHost.exe") }.Concat(args).Select(a => "\"" + a + "\"")));
            // A relative file name opened by the installer resolves inside this test's folder.
            startInfo.WorkingDirectory = dir;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            using (Process host = Process.Start(startInfo))
            {
                // Both streams are joined so a failing exit code reports all of the host's output.
                string output = host.StandardOutput.ReadToEnd() + host.StandardError.ReadToEnd();
                host.WaitForExit();
                Assert.True(host.ExitCode == 0, output);
                return output;
            }
        }

        private string PlaybackIns()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallClassVideo.dll");
        }

        /// <summary>
        /// {0} becomes the codec folder and | separates expected lines; "REM no path here"
        /// therefore expects the REM line kept and "SET PATH=&lt;codec&gt;;%PATH%" appended after
        /// it.
        /// </summary>
        [Theory]
        [InlineData("SET PATH=C:\\DOS", "SET PATH={0};C:\\DOS;%PATH%")]
        [InlineData("set path=C:\\DOS;%PATH%", "SET PATH={0};C:\\DOS;%PATH%")]
        [InlineData("REM no path here", "REM no path here|SET PATH={0};%PATH%")]
        public void InstallPutsTheFolderInFrontOfThePath(string line, string expected)
        {
            File.WriteAllLines(autoexec, new[] { "@ECHO OFF", line });

            Host("/TargetDir=" + codec, PlaybackIns());

            Assert.Equal(new[] { "@ECHO OFF" }.Concat(string.Format(expected, codec).Split('|')), File.ReadAllLines(autoexec));
        }

        [Fact]
        public void InstallWithoutAutoexecWritesNone()
        {
            Host("/TargetDir=" + codec, PlaybackIns());

            Assert.False(File.Exists(autoexec));
        }

        [Theory]
        [InlineData("SET PATH={0};C:\\DOS;%PATH%", "SET PATH=C:\\DOS;%PATH%")]
        [InlineData("SET PATH=C:\\DOS;%PATH%", "SET PATH=C:\\DOS;%PATH%")]
        public void UninstallCutsTheFolderOutAndDeletesItsLogs(string line, string expected)
        {
            File.WriteAllLines(autoexec, new[] { string.Format(line, codec) });
            foreach (string file in new[] { @"temp/x.tmp", "a.txt", "logsys1.log", "logsys.dll", "keep.bin" })
            {
                File.WriteAllText(Path.Combine(codec, file), "");
            }

            Host("/u", "/TargetDir=" + codec, PlaybackIns());

            Assert.Equal(new[] { expected }, File.ReadAllLines(autoexec));
            // The temp folder and its x.tmp, a.txt and logsys1.log are gone; sorted by ordinal
            // order, "keep.bin" comes before "logsys.dll".
            Assert.Equal(new[] { "keep.bin", "logsys.dll" }, Directory.GetFileSystemEntries(codec).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToArray());
        }

        [Fact]
        public void ServiceInstallerRunsThroughTheHost()
        {
            string service = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScreenAgentSvc.exe");

            Assert.Contains("Installing ScreenAgentSvc.SAServiceInstaller", Host(service));
            Assert.Contains("Uninstalling ScreenAgentSvc.SAServiceInstaller", Host("/u", service));
        }
    }
}
