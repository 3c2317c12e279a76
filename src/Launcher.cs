/*
 * Starts a game's VR mod through its crash monitor under a fixed OpenXR runtime, with a bundled
 * API layer added. Main finds the install folder in the registry and refuses to run beside an open
 * session. Prepare then checks the required files, reads the argument lists, extracts the layer
 * into Support, and builds start info with quoted arguments and a rewritten environment. With
 * --check nothing starts and a report is written instead. Any failure is written to
 * launcher-error.txt and gives exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Launcher
{
    private static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string Support = Path.Combine(Base, "TF2VR-KRVR-compat");
    private static readonly string Runtime = @"C:\Program Files\KRVR Native\krvr_xr2\krvr_xr2.runtime.json";

    /// <summary>
    /// Wraps one argument so the Windows command-line parser returns it unchanged. Backslashes are
    /// literal unless they come before a quote, so a run of them is doubled before an embedded
    /// quote, which is then escaped, and before the closing quote. Example: a\"b becomes "a\\\"b",
    /// and C:\dir\ becomes "C:\dir\\".
    /// </summary>
    private static string Quote(string value)
    {
        StringBuilder result = new StringBuilder("\"");
        int slashes = 0;

        foreach (char c in value)
        {
            // Backslashes are held back until the next character shows whether they must be
            // doubled.
            if (c == '\\') { slashes++; continue; }
            if (c == '\"') result.Append('\\', slashes * 2 + 1);
            else result.Append('\\', slashes);
            result.Append(c);
            slashes = 0;
        }

        // Trailing backslashes are doubled so the closing quote is not read as escaped.
        result.Append('\\', slashes * 2);
        return result.Append('\"').ToString();
    }

    /// <summary>
    /// Copies an embedded resource of this assembly to path, replacing any file already there.
    /// </summary>
    private static void Extract(string resource, string path)
    {
        using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
        using (FileStream output = File.Create(path))
            input.CopyTo(output);
    }

    private static string FindGame()
    {
        // Tries the 32-bit registry view first, then the 64-bit one, and accepts a value only if
        // the game executable exists in that folder.
        foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
        using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Respawn\Titanfall2"))
        {
            string value = key == null ? null : key.GetValue("Install Dir") as string;
            if (value != null && File.Exists(Path.Combine(value, "Titanfall2.exe")))
                return value;
        }

        throw new Exception("Titanfall 2 was not found in its Windows installation registry entry.");
    }

    private static ProcessStartInfo Prepare(string game, bool check)
    {
        if (!File.Exists(Runtime))
            throw new Exception("KRVR's native runtime is missing. Install KRVR 2.x first.");

        string profile = Path.Combine(game, "TF2VR");
        foreach (string required in new[] { "Titanfall2VRLauncher.exe", @"TF2VR\tools\crash_monitor.exe",
            @"TF2VR\plugins\Titanfall2VR.dll" })
            if (!File.Exists(Path.Combine(game, required)))
                throw new Exception("Missing " + required + ". Install Titanfall 2 VR with the official installer first.");

        LaunchSettings settings;
        using (FileStream input = File.OpenRead(Path.Combine(profile, "tools", "launch.json")))
            settings = (LaunchSettings)new DataContractJsonSerializer(typeof(LaunchSettings)).ReadObject(input);
        // A JSON file lacking either list leaves that field null, which would make the Concat
        // below throw.
        if (settings == null || settings.arguments == null || settings.vrArguments == null)
            throw new Exception("The mod's launch.json is incomplete.");

        // The layer files are rewritten on every launch, so changes to Support are always
        // overwritten. Check mode leaves them as they are, since an open session may have the layer
        // loaded.
        Directory.CreateDirectory(Support);
        if (!check)
        {
            Extract("StickFix.dll", Path.Combine(Support, "StickFix.dll"));
            Extract("stickfix.json", Path.Combine(Support, "stickfix.json"));
        }

        ProcessStartInfo info = new ProcessStartInfo();
        info.FileName = Path.Combine(profile, "tools", "crash_monitor.exe");
        info.WorkingDirectory = game;
        info.UseShellExecute = false;
        info.CreateNoWindow = true;

        // The monitor gets the profile folder and the launcher path first, then the mod's
        // arguments followed by its VR arguments with placeholders filled in; for example
        // {width}x{height} becomes 1280x720.
        var arguments = new[] { profile, Path.Combine(game, "Titanfall2VRLauncher.exe") }.Concat(
            settings.arguments.Concat(settings.vrArguments).Select(a => a.Replace("{profile}", "TF2VR")
                .Replace("{width}", "1280").Replace("{height}", "720").Replace("{sound}", "1")));
        info.Arguments = string.Join(" ", arguments.Select(Quote));

        // Keys are copied to an array first because the loop removes entries from the dictionary
        // it would otherwise be enumerating.
        foreach (string key in info.EnvironmentVariables.Keys.Cast<string>().ToArray())
            if (key.StartsWith("TF2VR_", StringComparison.OrdinalIgnoreCase) || new[]
            { "VR_PATHREG_OVERRIDE", "VR_CONFIG_PATH", "VR_LOG_PATH", "XR_RUNTIME_JSON" }.Contains(key))
                info.EnvironmentVariables.Remove(key);

        // These are set after the removal loop, which would otherwise strip TF2VR_OPENXR and
        // TF2VR_COMPAT_LOG again.
        info.EnvironmentVariables["TF2VR_OPENXR"] = "1";
        info.EnvironmentVariables["XR_RUNTIME_JSON"] = Runtime;
        info.EnvironmentVariables["DISABLE_KRVR_LAYER"] = "1";
        // Support is searched first, then any layer folders the user already set, so that the user's
        // layers kept below are still found.
        string existingPath = info.EnvironmentVariables["XR_API_LAYER_PATH"];
        info.EnvironmentVariables["XR_API_LAYER_PATH"] = string.IsNullOrEmpty(existingPath)
            ? Support
            : Support + ";" + existingPath;
        // Layers already enabled keep their place, and the bundled layer is added last.
        string existingLayers = info.EnvironmentVariables["XR_ENABLE_API_LAYERS"];
        info.EnvironmentVariables["XR_ENABLE_API_LAYERS"] = string.IsNullOrEmpty(existingLayers)
            ? "XR_APILAYER_LOCAL_tf2vr_stickfix"
            : existingLayers + ";XR_APILAYER_LOCAL_tf2vr_stickfix";
        info.EnvironmentVariables["TF2VR_COMPAT_LOG"] = Path.Combine(Support, "bindings.log");

        return info;
    }

    [STAThread]
    private static int Main(string[] args)
    {
        bool check = args.Contains("--check");

        try
        {
            string game = FindGame();
            // Skipped in check mode, which neither starts a session nor rewrites the layer files.
            if (!check && (Process.GetProcessesByName("Titanfall2").Length > 0 ||
                Process.GetProcessesByName("Titanfall2VRLauncher").Length > 0))
                throw new Exception("Close the existing Titanfall 2 session before using this launcher.");

            ProcessStartInfo info = Prepare(game, check);
            string guidance = "Game: " + game + "\r\nRuntime: " + Runtime + "\r\nLayer: " +
                info.EnvironmentVariables["XR_ENABLE_API_LAYERS"] + "\r\nExecutable: " + info.FileName +
                "\r\nArguments: " + info.Arguments + "\r\n";

            if (check)
            {
                File.WriteAllText(Path.Combine(Support, "preflight.txt"),
                    "PASS - launch files and configuration validated. No game started.\r\n" + guidance);
                return 0;
            }

            // bindings.log is recreated on each launch with a timestamp and the summary; the child
            // gets the same path in TF2VR_COMPAT_LOG.
            File.WriteAllText(Path.Combine(Support, "bindings.log"), "Launch " + DateTime.UtcNow.ToString("O") + "\r\n" +
                guidance);
            // Disposing only releases the process handle, and the launcher exits without waiting
            // for the game.
            using (Process.Start(info)) { }
            return 0;
        }
        catch (Exception error)
        {
            // The failure may come before Prepare created Support, for example when the game is
            // not found.
            Directory.CreateDirectory(Support);
            File.WriteAllText(Path.Combine(Support, "launcher-error.txt"), error.ToString());
            if (!check)
                MessageBox.Show(error.Message, "Titanfall 2 KRVR compatibility launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
