/*
 * Starts a console program with no window and redirected output, waits up to the timeout, and
 * returns whether it exited with code 0 together with its combined output. PowerShell scripts take
 * the same path, passed Base64-encoded so the script text needs no command-line quoting.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace SafeSetup.Core;

/// <summary>Runs console tools and PowerShell scripts.</summary>
internal static class Shell
{
    /// <summary>Path to the system's Windows PowerShell.</summary>
    public static readonly string PowerShellExe = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\WindowsPowerShell\v1.0\powershell.exe");

    /// <summary>PowerShell -EncodedCommand uses UTF-16 with no byte-order mark.</summary>
    public static string Encode(string script) => Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

    public static (bool Ok, string Output) RunPowerShell(string script, TimeSpan timeout) =>
        Run(PowerShellExe, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Encode(script), timeout);

    public static (bool Ok, string Output) Run(string exe, string arguments, TimeSpan timeout)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(exe, arguments)
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
            if (process is null) return (false, Path.GetFileName(exe) + " could not be started.");
            // Both streams are read concurrently before waiting, so a child that fills either pipe
            // cannot stall while this side waits for it.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            // On timeout the whole process tree is killed and any captured output is dropped.
            if (!process.WaitForExit((int)timeout.TotalMilliseconds))
            {
                // Kill throws InvalidOperationException if the process exited after the wait gave
                // up, which is ignored.
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                return (false, $"{Path.GetFileName(exe)} did not finish within {timeout.TotalMinutes:0} minutes.");
            }
            // Standard output comes first, then standard error, joined by a newline; Trim removes
            // that newline when either stream is empty.
            var text = (output.Result + Environment.NewLine + error.Result).Trim();
            return (process.ExitCode == 0, text);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return (false, ex.Message);
        }
    }
}
