/*
 * Exercises ConfigurationManager, BootManager and Program.Main by running the executables in the
 * stubs folder, which write their name and bracketed arguments to the file named by STUBS_LOG.
 * Each test gets a fresh instance: the constructor makes a temp folder holding an ISO, points the
 * settings at StandIn and records every StatusChanged status and the last message. Results are
 * read from those records, from the log through ReadStubLog, and from whether the ISO still
 * exists. RestartSystem's question is answered by a timer from AnswerDialog, and Dispose puts back
 * the working folder and removes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests change the working folder and the environment, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindowsPEBooter.Tests
{
    /// <summary>
    /// Runs the jobs against the stand-ins in stubs/, which come first on PATH so that no test can
    /// reach the machine's real shutdown. tests/App.config sets DeleteAfterBoot to true.
    /// </summary>
    public class WindowsPEBooterTests : IDisposable
    {
        /// <summary>
        /// Four levels up from the build output folder; making it a full path lets StandIn be
        /// compared with the full path in FindTBWinPEPath_FindsStandInFromWorkingFolder.
        /// </summary>
        private static readonly string StubsDir = Path.GetFullPath(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
        private static readonly string StandIn = Path.Combine(StubsDir, "TBWinPE", "TBWinPE.exe");

        private readonly string tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Read before any test changes Environment.CurrentDirectory, so Dispose can restore it;
        /// otherwise later tests would start in StubsDir or in a deleted temp folder.
        /// </summary>
        private readonly string workingFolder = Environment.CurrentDirectory;
        private readonly string isoPath;
        private readonly string logPath;
        /// <summary>
        /// Field initializers run before the constructor body, so the settings, including
        /// DeleteAfterBoot, come from App.config before TBWinPEPath is overwritten below.
        /// </summary>
        private readonly ConfigurationManager configManager = new ConfigurationManager();
        private readonly BootManager bootManager;
        private readonly List<string> statuses = new List<string>();
        private string lastMessage;

        static WindowsPEBooterTests()
        {
            // Set in the static constructor so it happens once; doing it per instance would
            // prepend StubsDir again for every test.
            Environment.SetEnvironmentVariable("PATH", StubsDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public WindowsPEBooterTests()
        {
            Directory.CreateDirectory(tempDir);
            // The space in the name checks that the path reaches TBWinPE.exe as one argument,
            // which the log shows inside a single pair of brackets.
            isoPath = Path.Combine(tempDir, "win pe.iso");
            File.WriteAllText(isoPath, "iso");
            logPath = Path.Combine(tempDir, "stubs.log");
            // Each test gets its own log path, so a missing log file means no stub ran during that
            // test.
            Environment.SetEnvironmentVariable("STUBS_LOG", logPath);

            configManager.Config.TBWinPEPath = StandIn;
            bootManager = new BootManager(configManager);
            bootManager.StatusChanged += (sender, e) =>
            {
                statuses.Add(e.Status);
                lastMessage = e.Message;
            };
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = workingFolder;
            Directory.Delete(tempDir, true);
        }

        [Fact]
        public void ExecuteBoot_LaunchesTBWinPEWithWholeIsoPathAndKeepsIso()
        {
            configManager.Config.DeleteAfterBoot = false;

            Assert.True(bootManager.ExecuteBoot(isoPath));
            Assert.Equal(new[] { "부팅 준비 중", "TBWinPE 실행됨", "부팅 실행됨" }, statuses);
            Assert.Equal("TBWinPE.exe [" + isoPath + "]", ReadStubLog());
            Assert.True(File.Exists(isoPath));
        }

        [Fact]
        public void ExecuteBoot_DeletesIsoWhenSettingsFileSays()
        {
            Assert.True(bootManager.ExecuteBoot(isoPath));
            Assert.Equal("TBWinPE.exe [" + isoPath + "]", ReadStubLog());
            Assert.Equal("파일 삭제됨", statuses.Last());
            Assert.False(File.Exists(isoPath));
        }

        [Fact]
        public void ExecuteBoot_FailsWithoutIsoOrTBWinPE()
        {
            // Both calls are expected to report only an error status, so none of the boot steps
            // show up.
            Assert.False(bootManager.ExecuteBoot(null));
            Assert.False(bootManager.ExecuteBoot(Path.Combine(tempDir, "missing.iso")));
            Assert.Equal(new[] { "오류", "오류" }, statuses);

            // A path to a file that does not exist: the message must end with that path, and no
            // stub may start.
            configManager.Config.TBWinPEPath = Path.Combine(tempDir, "TBWinPE.exe");
            Assert.False(bootManager.ExecuteBoot(isoPath));
            Assert.EndsWith(configManager.Config.TBWinPEPath, lastMessage);
            Assert.False(File.Exists(logPath));
        }

        [Fact]
        public void ExecuteBoot_KeepsIsoWhenTBWinPECannotRun()
        {
            configManager.Config.TBWinPEPath = Path.Combine(tempDir, "TBWinPE.exe");
            // The file exists but is not a program, so the path check passes and the launch fails;
            // the ISO must survive that even though App.config sets DeleteAfterBoot.
            File.WriteAllText(configManager.Config.TBWinPEPath, "not runnable");

            Assert.False(bootManager.ExecuteBoot(isoPath));
            Assert.Equal(new[] { "부팅 준비 중", "실행 오류", "부팅 실패" }, statuses);
            Assert.True(File.Exists(isoPath));
        }

        [Fact]
        public void CheckTBWinPEInstallation_ChecksOnlyConfiguredPath()
        {
            Assert.True(bootManager.CheckTBWinPEInstallation());
            configManager.Config.TBWinPEPath = "";
            Assert.False(bootManager.CheckTBWinPEInstallation());
            configManager.Config.TBWinPEPath = Path.Combine(tempDir, "TBWinPE.exe");
            Assert.False(bootManager.CheckTBWinPEInstallation());
        }

        [Fact]
        public void FindTBWinPEPath_FindsStandInFromWorkingFolder()
        {
            Environment.CurrentDirectory = StubsDir;
            // The result is made full before comparing, so a path relative to the working folder
            // also passes.
            Assert.Equal(StandIn, Path.GetFullPath(bootManager.FindTBWinPEPath()));
            Environment.CurrentDirectory = tempDir;
            Assert.Null(bootManager.FindTBWinPEPath());
        }

        [Fact]
        public void RestartSystem_RunsShutdownOnlyWhenUserSaysYes()
        {
            // The timer starts before the blocking call, so its tick runs inside the dialog's
            // message loop on this same thread.
            AnswerDialog(DialogResult.No);
            Assert.False(bootManager.RestartSystem());
            Assert.False(File.Exists(logPath));

            AnswerDialog(DialogResult.Yes);
            Assert.True(bootManager.RestartSystem());
            Assert.Equal(new[] { "재부팅 중" }, statuses);
            // StartsWith leaves room for further arguments after the delay of 10.
            Assert.StartsWith("shutdown [/r] [/t] [10]", ReadStubLog());
        }

        [Fact]
        public void Main_BootsIsoThroughFoundStandIn()
        {
            // With no argument Main must return 1 before any restart question.
            Assert.Equal(1, Program.Main(new string[0]));

            Environment.CurrentDirectory = StubsDir;
            // Answering No keeps the shutdown stub from running.
            var answer = AnswerDialog(DialogResult.No);
            Assert.Equal(0, Program.Main(new[] { isoPath }));
            Assert.Equal("TBWinPE.exe [" + isoPath + "]", ReadStubLog());
            // A timer still enabled means no tick ran, so no dialog was open to answer.
            Assert.False(answer.Enabled, "the restart question was not asked");
        }

        /// <summary>
        /// Answers the next modal dialog of this thread once it is open; the timer stops then.
        /// </summary>
        private static System.Windows.Forms.Timer AnswerDialog(DialogResult answer)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 500 };
            timer.Tick += (sender, e) =>
            {
                timer.Stop();
                // Setting DialogResult on a modal form closes it and hands that value back to the
                // caller.
                Application.OpenForms[0].DialogResult = answer;
            };
            timer.Start();
            return timer;
        }

        /// <summary>
        /// The stand-ins run on their own, so this waits up to five seconds for their line.
        /// </summary>
        private string ReadStubLog()
        {
            // At most 100 tries of 50 ms; the trailing newline shows the stub finished its line,
            // so a half-written file is not returned.
            for (var i = 0; i < 100 && !(File.Exists(logPath) && File.ReadAllText(logPath).EndsWith("\n")); i++)
            {
                Thread.Sleep(50);
            }
            return File.ReadAllText(logPath).Trim();
        }
    }
}
