using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace HostLiveBoost;

/// <summary>Process helpers. Scripts go to powershell base64-encoded — they're
/// long and full of quotes, and command-line quoting through cmd.exe is how things break.</summary>
internal static class Sh
{
    public static (int Code, string Output) Run(string file, string args)
    {
        var psi = new ProcessStartInfo(file, args)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true
        };
        // If the process cannot be started, the code is -1 and the output is the exception
        // message.
        try
        {
            using var p = Process.Start(psi)!;
            // Standard error is read asynchronously while standard output is read in full; reading
            // both synchronously can hang when the child fills the unread pipe.
            var err = p.StandardError.ReadToEndAsync();
            string outp = p.StandardOutput.ReadToEnd() + err.GetAwaiter().GetResult();
            p.WaitForExit();
            return (p.ExitCode, outp.Trim());
        }
        catch (Exception e) { return (-1, e.Message); }
    }

    /// <summary>
    /// Runs a PowerShell script elevated, via one UAC prompt. The script is passed
    /// base64-encoded, so none of its quotes or dollars are ever interpreted by a shell.
    /// Returns a failure with a message when the prompt is declined.
    /// </summary>
    public static (bool Ok, string Error) RunElevated(string script)
    {
        // Errors are silenced and the script ends with exit 0, so Ok means PowerShell ran and
        // finished, not that every step worked.
        string wrapped = "$ErrorActionPreference = 'SilentlyContinue'\n" + script + "\nexit 0";
        // EncodedCommand takes base64 of UTF-16LE text, which is what Encoding.Unicode produces.
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(wrapped));
        // Verb "runas" needs UseShellExecute, so no output can be redirected from the elevated
        // process.
        var psi = new ProcessStartInfo(
            "powershell.exe",
            "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + encoded)
        {
            UseShellExecute = true, Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // A declined UAC prompt surfaces as a Win32Exception from Process.Start.
        try
        {
            using var p = Process.Start(psi);
            if (p == null) return (false, "Could not start PowerShell.");
            p.WaitForExit();
            return p.ExitCode == 0 ? (true, "") : (false, $"PowerShell exited with {p.ExitCode}.");
        }
        catch (Win32Exception) { return (false, "The administrator prompt was cancelled."); }
        catch (Exception e) { return (false, e.Message); }
    }
}
