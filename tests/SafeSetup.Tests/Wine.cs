using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SafeSetup.Tests;

/// <summary>Wine tests share the machine's two cores; they run one at a time.</summary>
[CollectionDefinition("Wine", DisableParallelization = true)]
public sealed class WineCollection;

/// <summary>
/// Runs the published safesetup-check.exe under Wine, the way a user runs it on Windows, in a
/// Wine prefix of its own that is thrown away afterwards. Registry data is seeded with reg import.
/// Wine's powershell.exe is a stub that does nothing and reports success, so the prefix has none:
/// Windows PowerShell is one of the parts of Windows that Wine does not have.
/// </summary>
public sealed class Wine : IDisposable
{
    public static readonly string Root = FindRoot();
    private static readonly string Rid = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64";
    public static readonly string Exe = Path.Combine(Root, "publish", Rid, "safesetup-check.exe");
    private static readonly Lazy<string> Template = new(MakeTemplate);

    public string Prefix { get; } = Path.Combine(Path.GetTempPath(), "safesetup-wine-" + Guid.NewGuid().ToString("N")[..8]);

    public Wine()
    {
        Assert.True(File.Exists(Exe), $"{Exe} is missing: publish the console program first, as the README says.");
        Run("cp", "-a", Template.Value, Prefix);
    }

    /// <summary>Where the program writes its undo files for this prefix's user.</summary>
    public string Backups => Path.Combine(Prefix, "drive_c", "users", Environment.UserName, "AppData", "Local", "SafeSetup", "backups");

    /// <summary>Runs one of Wine's own Windows commands (reg, sc) in this prefix.</summary>
    public (int Code, string Out, string Err) Command(params string[] args) => Run("wine", args);

    /// <summary>Imports .reg lines (without the header) into this prefix's registry.</summary>
    public void Seed(params string[] lines)
    {
        var file = Path.Combine(Prefix, "drive_c", "seed.reg");
        File.WriteAllText(file, "Windows Registry Editor Version 5.00\r\n\r\n" + string.Join("\r\n", lines) + "\r\n");
        Assert.Equal(0, Command("reg", "import", @"C:\seed.reg").Code);
    }

    /// <summary>Runs the console program with input redirected, as a script would.</summary>
    public (int Code, string Out, string Err) Check(params string[] args) => Check(null, args);

    public (int Code, string Out, string Err) Check(IDictionary<string, string>? environment, params string[] args) =>
        Run("wine", [Exe, .. args], environment);

    private (int Code, string Out, string Err) Run(string file, params string[] args) => Run(file, args, null);

    private (int Code, string Out, string Err) Run(string file, string[] args, IDictionary<string, string>? environment) =>
        Start(file, args, Prefix, "mshtml,netprofm=", environment);

    private static (int Code, string Out, string Err) Start(string file, string[] args, string prefix, string overrides,
        IDictionary<string, string>? environment = null)
    {
        var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["WINEPREFIX"] = prefix;
        info.Environment["WINEDEBUG"] = "-all";
        // Wine's own .NET loader (mscoree) stays: it is what lets Windows load the program's IL-only
        // assemblies. Its browser is never looked for, and its Network List Manager, which crashes when
        // its objects are released, is off.
        info.Environment["WINEDLLOVERRIDES"] = overrides;
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) info.Environment[name] = value;
        using var process = Process.Start(info)!;
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(TimeSpan.FromMinutes(3)), $"{file} {string.Join(' ', args)} did not finish");
        return (process.ExitCode, output.Result, error.Result);
    }

    /// <summary>One prefix made with wineboot, copied for each run; neither Wine Mono nor Gecko is installed into it.</summary>
    private static string MakeTemplate()
    {
        var template = Path.Combine(Path.GetTempPath(), "safesetup-wine-template-" + Environment.ProcessId);
        Assert.Equal(0, Start("wineboot", ["-i"], template, "mscoree,mshtml=").Code);
        Start("wineserver", ["-w"], template, "");
        File.Delete(Path.Combine(template, "drive_c", "windows", "system32", "WindowsPowerShell", "v1.0", "powershell.exe"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(template, recursive: true);
        return template;
    }

    private static string FindRoot()
    {
        for (var dir = AppContext.BaseDirectory; dir is not null; dir = Path.GetDirectoryName(dir))
            if (File.Exists(Path.Combine(dir, "SafeSetup.slnx"))) return dir;
        throw new InvalidOperationException("The repository root (SafeSetup.slnx) was not found.");
    }

    public void Dispose()
    {
        Start("wineserver", ["-k"], Prefix, "");
        try { Directory.Delete(Prefix, recursive: true); } catch (IOException) { }
    }
}
