/*
 * Each test gets its own temporary folder: install.sh fills it and Launcher.exe is copied in, and
 * Dispose deletes it afterwards. The tests run the launcher under mono through Run, sometimes
 * changing its environment first. They then check the files the launcher writes in the support
 * folder: bindings.log for a launch, preflight.txt for a passing check and launcher-error.txt for
 * a failure.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

/// <summary>
/// Runs Launcher.exe under mono, as its users do, from a copy in a temporary folder that also holds
/// the stand-in install of stubs/install.sh. One class, so that no two tests run at once.
/// </summary>
public sealed class LauncherTests : IDisposable
{
    private static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets a fresh folder under a new
    /// GUID.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
    private string Support { get { return Path.Combine(root, "TF2VR-KRVR-compat"); } }
    private string Game { get { return Path.Combine(root, "game"); } }

    public LauncherTests()
    {
        // root does not exist yet at this point, so Run falls back to Output as the working
        // directory; install.sh receives root as its target.
        Run("sh", "\"" + Path.Combine(Output, "install.sh") + "\" \"" + root + "\"", null);
        File.Copy(Path.Combine(Output, "Launcher.exe"), Path.Combine(root, "Launcher.exe"));
    }

    public void Dispose()
    {
        // Recursive delete, run after every test.
        Directory.Delete(root, true);
    }

    private int Run(string file, string arguments, Action<StringDictionary> environment)
    {
        ProcessStartInfo info = new ProcessStartInfo(file, arguments);
        // Uses Output only before root exists, which is during construction.
        info.WorkingDirectory = Directory.Exists(root) ? root : Output;
        info.UseShellExecute = false;
        // Points mono's registry emulation into root, which is why a registry values.xml can be
        // deleted as an ordinary file in CheckReportsEachFailure.
        info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
        // Lets mono resolve Windows-style paths and case-insensitive names on Linux.
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        // The callback runs after the two defaults, so a test can override or remove any variable.
        if (environment != null)
            environment(info.EnvironmentVariables);
        using (Process process = Process.Start(info))
        {
            // A process still running after 60 s fails the test instead of blocking it.
            Assert.True(process.WaitForExit(60000), file + " did not end");
            return process.ExitCode;
        }
    }

    private int Launch(string arguments, Action<StringDictionary> environment = null)
    {
        return Run("mono", "Launcher.exe " + arguments, environment);
    }

    /// <summary>The launch log once the stand-in monitor has appended its record, which ends with XR_RUNTIME_JSON.</summary>
    private string[] Record()
    {
        string log = Path.Combine(Support, "bindings.log");
        // Polls up to 100 times at 100 ms, about 10 s, because the record is appended after
        // Launcher.exe has already returned.
        for (int i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains("XR_RUNTIME_JSON=")); i++)
            Thread.Sleep(100);
        return File.ReadAllLines(log);
    }

    [Fact]
    public void LaunchStartsTheMonitorWithQuotedArgumentsAndTheLayer()
    {
        Assert.Equal(0, Launch(""));

        string[] log = Record();
        Assert.StartsWith("Launch ", log[0]);
        // The result must be above 0, because log[0] is the "Launch" line.
        int start = Array.IndexOf(log, Path.Combine(Game, "TF2VR"));
        Assert.True(start > 0, "no profile folder in the record");
        // 11 entries: the profile folder, the executable and nine arguments. The last one keeps
        // its embedded quotes and trailing backslash as a single argument.
        Assert.Equal(new[] { Path.Combine(Game, "TF2VR"), Path.Combine(Game, "Titanfall2VRLauncher.exe"),
            "-profile", "TF2VR", "-w", "1280", "-h", "720", "-vr", "-sound=1", "+name \"Pilot\" C:\\Saves\\" },
            new ArraySegment<string>(log, start, 11));
        Assert.Contains("TF2VR_OPENXR=1", log);
        Assert.Contains("XR_API_LAYER_PATH=" + Support, log);
        Assert.Contains("XR_ENABLE_API_LAYERS=XR_APILAYER_LOCAL_tf2vr_stickfix", log);
        Assert.True(File.Exists(Path.Combine(Support, "StickFix.dll")));
        Assert.Contains("XR_APILAYER_LOCAL_tf2vr_stickfix", File.ReadAllText(Path.Combine(Support, "stickfix.json")));
    }

    [Fact]
    public void CheckValidatesWithoutStartingTheMonitor()
    {
        Assert.Equal(0, Launch("--check"));

        string report = File.ReadAllText(Path.Combine(Support, "preflight.txt"));
        Assert.StartsWith("PASS", report);
        Assert.Contains("Game: " + Game, report);
        Assert.Contains("Layer: XR_APILAYER_LOCAL_tf2vr_stickfix", report);
        Assert.Contains("Executable: " + Path.Combine(Game, "TF2VR", "tools", "crash_monitor.exe"), report);
        // The report shows that argument requoted: the inner quotes are escaped and the trailing
        // backslash is doubled before the closing quote.
        Assert.Contains("\"+name \\\"Pilot\\\" C:\\Saves\\\\\"", report);
        // Gives a monitor that was started by mistake time to write its log.
        Thread.Sleep(1000);
        Assert.False(File.Exists(Path.Combine(Support, "bindings.log")));
    }

    [Theory]
    [InlineData("registry/LocalMachine/software/respawn/titanfall2/values.xml", null, "was not found in its Windows installation registry entry")]
    [InlineData("C:\\Program Files\\KRVR Native\\krvr_xr2\\krvr_xr2.runtime.json", null, "native runtime is missing")]
    [InlineData("game/TF2VR/plugins/Titanfall2VR.dll", null, "Missing TF2VR\\plugins\\Titanfall2VR.dll")]
    [InlineData("game/TF2VR/tools/launch.json", "{\"arguments\": []}", "launch.json is incomplete")]
    public void CheckReportsEachFailure(string file, string replacement, string cause)
    {
        // A null replacement deletes the file; any other value overwrites its contents.
        if (replacement == null)
            File.Delete(Path.Combine(root, file));
        else
            File.WriteAllText(Path.Combine(root, file), replacement);

        Assert.Equal(1, Launch("--check"));

        Assert.Contains(cause, File.ReadAllText(Path.Combine(Support, "launcher-error.txt")));
        // A failed check writes only the error file, never a passing report.
        Assert.False(File.Exists(Path.Combine(Support, "preflight.txt")));
    }

    [Fact]
    public void InheritedOverridesAreClearedAndUserLayersKept()
    {
        Assert.Equal(0, Launch("", environment =>
        {
            environment["TF2VR_PROFILE"] = "elsewhere";
            environment["VR_CONFIG_PATH"] = "elsewhere";
            environment["VR_PATHREG_OVERRIDE"] = "elsewhere";
            environment["XR_RUNTIME_JSON"] = "elsewhere";
            environment["XR_ENABLE_API_LAYERS"] = "XR_APILAYER_user";
        }));

        string[] log = Record();
        // None of the inherited overrides survive; the user's layer stays first and the launcher's
        // layer is appended after a semicolon.
        Assert.DoesNotContain(log, line => line.Contains("elsewhere"));
        Assert.Contains("XR_ENABLE_API_LAYERS=XR_APILAYER_user;XR_APILAYER_LOCAL_tf2vr_stickfix", log);
    }

    [Fact]
    public void RunningGameStopsALaunchButNotACheck()
    {
        // The running game has the layer library loaded: its program is a link to StickFix.dll,
        // which Linux, like Windows for a loaded library, refuses to overwrite.
        string layer = Path.Combine(Support, "StickFix.dll");
        string game = Path.Combine(root, "Titanfall2");
        Directory.CreateDirectory(Support);
        File.Copy("/bin/sleep", layer);
        Run("chmod", "+x \"" + layer + "\"", null);
        // ln without -s makes a hard link, so the running process image and StickFix.dll are the
        // same file.
        Run("ln", "\"" + layer + "\" \"" + game + "\"", null);
        using (Process running = Process.Start(game, "60"))
        {
            try
            {
                // With no display the error dialog cannot open, so only the error file is read.
                Launch("", environment => environment.Remove("DISPLAY"));
                Assert.Contains("Close the existing Titanfall 2 session", File.ReadAllText(Path.Combine(Support, "launcher-error.txt")));
                Assert.False(File.Exists(Path.Combine(Support, "bindings.log")));

                // A check does not touch StickFix.dll, so it still passes while the game runs.
                Assert.Equal(0, Launch("--check"));
            }
            finally
            {
                // Kills the 60-second sleep so it does not outlive the test before Dispose deletes
                // the folder.
                running.Kill();
            }
        }
    }
}
