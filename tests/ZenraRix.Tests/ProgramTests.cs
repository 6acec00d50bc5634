/*
 * Runs the built ZenraRix.exe under Mono against throwaway HOME directories, then checks what it
 * prints and what it leaves on disk. ElevatedRun seeds one HOME with registry keys, caches, a
 * credential store file and two sleeping processes, then runs the program once. The class fixture
 * shares that single run and its output with every step test. Tool.Run starts the child, feeds it
 * input and waits for it; Tool.Step picks out one step's progress line. The other three tests each
 * make their own HOME and delete it in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// The tests run the program under Mono, which this Linux machine has.
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace ZenraRix.Tests
{
    // Runs the built ZenraRix.exe under Mono as its users run it: a child process with a fresh
    // temporary HOME, ENTER and then one key on standard input, standard output read to the end.
    public static class Tool
    {
        /// <summary>
        /// Trimming the trailing slash makes Name the framework folder and Parent the configuration
        /// folder that Exe reuses.
        /// </summary>
        static readonly DirectoryInfo TestBin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        /// <summary>
        /// Five levels up from the test output folder reaches the folder holding src and stubs.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(TestBin.FullName, "../../../../.."));
        public static readonly string Exe = Path.Combine(Root, "src/bin", TestBin.Parent!.Name, "net48/ZenraRix.exe");
        public static readonly string Stubs = Path.Combine(Root, "stubs");
        /// <summary>
        /// Read once; Run replaces the child's PATH entirely, so each caller chooses whether the
        /// stubs come first.
        /// </summary>
        public static readonly string SystemPath = Environment.GetEnvironmentVariable("PATH")!;

        /// <summary>
        /// Each call makes a new uniquely named folder, and the caller must delete it.
        /// </summary>
        public static string NewHome() => Directory.CreateTempSubdirectory("zenrarix-").FullName;

        // Unelevated runs drop to the nobody user, with the exe copied into the HOME it can read.
        public static string Run(string home, string path, bool elevated = true, params string[] args)
        {
            // Unelevated runs start setpriv, which then runs mono as uid and gid 65534 with
            // supplementary groups cleared.
            var psi = new ProcessStartInfo(elevated ? "mono" : "setpriv")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            string exe = Exe;
            if (!elevated)
            {
                // The copy sits inside HOME, so its access rests on HOME's mode, which the
                // unelevated test sets.
                exe = Path.Combine(home, "ZenraRix.exe");
                File.Copy(Exe, exe);
                foreach (string a in new[] { "--reuid=65534", "--regid=65534", "--clear-groups", "mono" })
                    psi.ArgumentList.Add(a);
            }
            psi.ArgumentList.Add(exe);
            foreach (string a in args)
                psi.ArgumentList.Add(a);
            psi.Environment["HOME"] = home;
            // Asks Mono to map Windows-style separators and letter case onto the Linux file
            // system.
            psi.Environment["MONO_IOMAP"] = "all";
            psi.Environment["PATH"] = path;
            using var p = Process.Start(psi)!;
            // Two newlines answer ENTER and then the one key; closing the stream gives
            // end-of-input, so any further read returns instead of blocking.
            p.StandardInput.Write("\n\n");
            p.StandardInput.Close();
            // Reading to the end before waiting keeps a full output pipe from stalling the child.
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            return output;
        }

        /// <summary>
        /// Single throws unless exactly one line holds the marker, e.g. "[2/5]" for step 2; Trim
        /// drops a trailing carriage return.
        /// </summary>
        public static string Step(string output, int step) =>
            output.Split('\n').Single(l => l.Contains($"[{step}/5]")).Trim();
    }

    // One elevated run, as root, on a seeded HOME, serves a test a step.
    public sealed class ElevatedRun : IDisposable
    {
        public readonly string Home = Tool.NewHome();
        public readonly Process[] Apps;
        public readonly string Output;

        /// <summary>
        /// Each registry key is a directory under Mono's file-backed CurrentUser store in HOME.
        /// </summary>
        public string Reg(string key) => Path.Combine(Home, ".mono/registry/CurrentUser/software/microsoft/office", key);
        public string Local(string dir) => Path.Combine(Home, ".local/share/Microsoft", dir);
        public string Teams(string dir) => Path.Combine(Home, ".config/Microsoft/Teams", dir);
        public string CredentialStore => Path.Combine(Home, ".cmdkey");

        public ElevatedRun()
        {
            // Four identity and licensing keys that step 3 must delete, plus general, which must
            // survive.
            foreach (string key in new[] { "16.0/common/identity", "15.0/common/identity", "16.0/common/licensing",
                                           "15.0/common/licensing", "16.0/common/general" })
                Directory.CreateDirectory(Reg(key));
            foreach (string dir in new[] { "OneAuth", "IdentityCache", "Office/16.0/Licensing", "Office/16.0/Templates",
                                           "OneDrive/settings" })
                Directory.CreateDirectory(Local(dir));
            // With this client present, step 4 runs instead of reporting SKIPPED.
            File.Copy(Path.Combine(Tool.Stubs, "onedrive.exe"), Local("OneDrive/onedrive.exe"));
            foreach (string dir in new[] { "Cache", "GPUCache", "Local Storage", "Backgrounds" })
                Directory.CreateDirectory(Teams(dir));
            // Two Microsoft entries and one unrelated entry; step 2 must leave only the last.
            File.WriteAllLines(CredentialStore, new[] {
                "LegacyGeneric:target=MicrosoftOffice16_Data:SSPI:student@example.edu",
                "LegacyGeneric:target=OneDrive Cached Credential Business - Business1",
                "Domain:target=fileserver" });

            Directory.CreateDirectory(Path.Combine(Home, "apps"));
            // Copies of /bin/sleep named OUTLOOK and TEAMS stand in as running apps for 300 s;
            // ToArray starts them before the program runs, since Select is lazy.
            Apps = new[] { "OUTLOOK", "TEAMS" }.Select(name =>
            {
                string app = Path.Combine(Home, "apps", name);
                File.Copy("/bin/sleep", app);
                return Process.Start(app, "300");
            }).ToArray();

            // Stubs come first on PATH, so the stub tools are found ahead of any system ones.
            Output = Tool.Run(Home, Tool.Stubs + ":" + Tool.SystemPath);
        }

        public void Dispose()
        {
            // Apps that step 1 failed to close are killed here, so none outlive the fixture.
            foreach (Process app in Apps)
                if (!app.HasExited) app.Kill();
            Directory.Delete(Home, recursive: true);
        }
    }

    /// <summary>
    /// xUnit builds one ElevatedRun for all tests in this class and disposes it after them, so the
    /// step tests only read that one run's results.
    /// </summary>
    public class ProgramTests : IClassFixture<ElevatedRun>
    {
        readonly ElevatedRun run;

        public ProgramTests(ElevatedRun run) => this.run = run;

        [Fact]
        public void UnelevatedStartWarnsAndRunsNoStep()
        {
            string home = Tool.NewHome();
            try
            {
                string cache = Path.Combine(home, ".local/share/Microsoft/OneAuth");
                Directory.CreateDirectory(cache);
                // Owner gets full access and others only read and execute, so user 65534 can start
                // the copied exe but cannot delete the cache.
                File.SetUnixFileMode(home, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                                         UnixFileMode.OtherRead | UnixFileMode.OtherExecute);

                string output = Tool.Run(home, Tool.SystemPath, elevated: false);

                Assert.Contains("Administrator privileges required", output);
                // No "/5]" anywhere means no step printed even its progress line.
                Assert.DoesNotContain("/5]", output);
                Assert.True(Directory.Exists(cache));
            }
            finally { Directory.Delete(home, recursive: true); }
        }

        // A relaunched copy is given the name of the user who started it; elevated as another
        // account, it would clear that account's profile.
        [Fact]
        public void ElevatedAsAnotherAccountRunsNoStep()
        {
            string home = Tool.NewHome();
            try
            {
                string cache = Path.Combine(home, ".local/share/Microsoft/OneAuth");
                Directory.CreateDirectory(cache);

                // Passes another account's name, as a relaunched copy would receive it.
                string output = Tool.Run(home, Tool.SystemPath, true, "student");

                Assert.Contains("nothing was changed", output);
                Assert.DoesNotContain("/5]", output);
                Assert.True(Directory.Exists(cache));
            }
            finally { Directory.Delete(home, recursive: true); }
        }

        [Fact]
        public void Step1ClosesOfficeProcesses()
        {
            // Each fake app must have exited within 5 s of the check.
            Assert.All(run.Apps, app => Assert.True(app.WaitForExit(5000)));
            Assert.EndsWith("OK", Tool.Step(run.Output, 1));
        }

        [Fact]
        public void Step2DeletesOnlyMicrosoftCredentials()
        {
            // Exact equality: the store must now hold only the unrelated entry.
            Assert.Equal(new[] { "Domain:target=fileserver" }, File.ReadAllLines(run.CredentialStore));
            Assert.EndsWith("OK", Tool.Step(run.Output, 2));
        }

        [Fact]
        public void Step3DeletesOfficeIdentityKeysAndCaches()
        {
            foreach (string key in new[] { "16.0/common/identity", "15.0/common/identity", "16.0/common/licensing",
                                           "15.0/common/licensing" })
                Assert.False(Directory.Exists(run.Reg(key)), key);
            // A sibling key under the same version survives, so deletion is limited to the listed
            // keys.
            Assert.True(Directory.Exists(run.Reg("16.0/common/general")));
            foreach (string dir in new[] { "OneAuth", "IdentityCache", "Office/16.0/Licensing" })
                Assert.False(Directory.Exists(run.Local(dir)), dir);
            Assert.True(Directory.Exists(run.Local("Office/16.0/Templates")));
            Assert.EndsWith("OK", Tool.Step(run.Output, 3));
        }

        [Fact]
        public void Step4ResetsOneDrive()
        {
            Assert.False(Directory.Exists(run.Local("OneDrive/settings")));
            Assert.EndsWith("OK", Tool.Step(run.Output, 4));
        }

        [Fact]
        public void Step5DeletesTeamsCachesThenPrintsNextSteps()
        {
            foreach (string dir in new[] { "Cache", "GPUCache", "Local Storage" })
                Assert.False(Directory.Exists(run.Teams(dir)), dir);
            Assert.True(Directory.Exists(run.Teams("Backgrounds")));
            Assert.EndsWith("OK", Tool.Step(run.Output, 5));
            Assert.Contains("Repair complete!", run.Output);
            Assert.Contains("Next steps:", run.Output);
        }

        // With no cmdkey.exe on PATH, step 2 throws; the steps after it still run. No OneDrive
        // client is installed, so step 4 is skipped.
        [Fact]
        public void FailingStepPrintsErrorAndLaterStepsStillRun()
        {
            string home = Tool.NewHome();
            try
            {
                // PATH without the stubs folder, so no stub tools are found.
                string output = Tool.Run(home, "/usr/bin:/bin");

                // The error must appear on step 2's own progress line.
                Assert.StartsWith("[2/5]", Tool.Step(output, 2));
                Assert.Contains("ERROR", Tool.Step(output, 2));
                Assert.EndsWith("OK", Tool.Step(output, 3));
                Assert.EndsWith("SKIPPED", Tool.Step(output, 4));
                Assert.EndsWith("OK", Tool.Step(output, 5));
                Assert.Contains("Repair complete!", output);
            }
            finally { Directory.Delete(home, recursive: true); }
        }
    }
}
