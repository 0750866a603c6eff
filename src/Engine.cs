using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Windows.Devices.Radios;

namespace HostLiveBoost;

/// <summary>
/// Applies and restores the system tweaks that the Controller does not handle itself. Each one
/// keeps the value it found in the priors before changing it, and puts exactly that value back.
/// </summary>
public static class Engine
{
    private const string UltimatePerformance = "e9a42b02-d5df-448d-aa00-03f14749eb61";
    private const string PushKey = @"Software\Microsoft\Windows\CurrentVersion\PushNotifications";
    private const string MultimediaKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
    private static readonly string[] ServiceNames = { "wuauserv", "WSearch", "SysMain" };

    /// <summary>The multimedia values that latency sets, as Registry reads a DWORD back (signed).</summary>
    private static readonly Dictionary<string, int> LatencyValues = new()
    {
        ["SystemResponsiveness"] = 0,
        ["NetworkThrottlingIndex"] = unchecked((int)0xFFFFFFFF),
    };

    /// <summary>Processes of chat, meeting, sync, music and game-launcher apps; one name an app.</summary>
    private static readonly string[] HogNames =
    {
        "OneDrive", "Dropbox", "GoogleDriveFS", "Teams", "ms-teams", "Slack", "Discord", "Skype",
        "Zoom", "WhatsApp", "Telegram", "Spotify", "Steam", "EpicGamesLauncher", "Battle.net", "EADesktop"
    };

    /// <summary>
    /// Turns on the ids in en and restores those in dis. Only ids whose change was made land in
    /// EnabledOK / DisabledOK; each failure adds one sentence to Logs and the others go on.
    /// </summary>
    public static async Task<Outcome> WorkAsync(HashSet<string> en, HashSet<string> dis, Priors priors)
    {
        var o = new Outcome { Priors = priors.Clone() };
        var p = o.Priors;
        // The admin steps are gathered into one script, so one call asks for elevation once.
        var admin = new List<(string Id, bool On, string Script, Func<bool> Done)>();

        foreach (var (id, on) in en.Select(i => (i, true)).Concat(dis.Select(i => (i, false))))
        {
            try
            {
                switch (id)
                {
                    case "power": Power(p, on); break;
                    case "screensaver": ScreenSaver(p, on); break;
                    case "toasts": Toasts(p, on); break;
                    case "wifi": p.WifiWasOn = await SetRadioAsync(RadioKind.WiFi, on, p.WifiWasOn); break;
                    case "bluetooth": p.BluetoothWasOn = await SetRadioAsync(RadioKind.Bluetooth, on, p.BluetoothWasOn); break;
                    case "services": { var (script, done) = Services(p, on); admin.Add((id, on, script, done)); continue; }
                    case "latency": { var (script, done) = Latency(p, on); admin.Add((id, on, script, done)); continue; }
                    default: continue;
                }
                Succeeded(o, id, on);
            }
            catch (Exception e) { Failed(o, id, on, e.Message); }
        }

        if (admin.Count == 0) return o;
        string all = string.Concat(admin.Select(a => a.Script));
        // Nothing to run (say, only restores with nothing held) needs no prompt.
        var (ok, error) = all.Length == 0 ? (true, "") : Sh.RunElevated(all);
        foreach (var (id, on, _, done) in admin)
        {
            try
            {
                if (!ok) Failed(o, id, on, error);
                else if (!done()) Failed(o, id, on, "the change did not read back as made");
                else
                {
                    // A restored prior is dropped, so the next turn-on captures afresh.
                    if (!on) (id == "services" ? p.Services : p.Extras).Clear();
                    Succeeded(o, id, on);
                }
            }
            catch (Exception e) { Failed(o, id, on, e.Message); }
        }
        return o;
    }

    private static void Succeeded(Outcome o, string id, bool on) => (on ? o.EnabledOK : o.DisabledOK).Add(id);

    private static void Failed(Outcome o, string id, bool on, string why)
    {
        string title = Catalog.All.FirstOrDefault(t => t.Id == id)?.Title ?? id;
        o.Logs.Add($"{title} could not be {(on ? "applied" : "restored")}: {why.Trim().TrimEnd('.')}.");
    }

    // ---- power ----

    private static void Power(Priors p, bool on)
    {
        if (on)
        {
            p.PowerScheme ??= SchemeGuid(Powercfg("/getactivescheme"));
            p.CreatedScheme ??= SchemeGuid(Powercfg("-duplicatescheme " + UltimatePerformance));
            Powercfg("-setactive " + p.CreatedScheme);
            return;
        }
        if (p.PowerScheme != null) Powercfg("-setactive " + p.PowerScheme);
        if (p.CreatedScheme != null) Powercfg("-delete " + p.CreatedScheme);
        p.PowerScheme = p.CreatedScheme = null;
    }

    private static string Powercfg(string args)
    {
        var (code, output) = Sh.Run("powercfg", args);
        if (code != 0) throw new InvalidOperationException($"powercfg {args} failed ({output})");
        return output;
    }

    /// <summary>powercfg prints "Power Scheme GUID: {guid}  ({name})".</summary>
    private static string SchemeGuid(string output)
    {
        var m = Regex.Match(output, @"[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}");
        return m.Success ? m.Value : throw new InvalidOperationException($"no scheme GUID in \"{output}\"");
    }

    // ---- screen saver and notifications ----

    private static void ScreenSaver(Priors p, bool on)
    {
        if (on)
        {
            if (p.ScreenSaver == null)
            {
                int active = 0;
                if (!Native.SystemParametersInfo(Native.SPI_GETSCREENSAVEACTIVE, 0, ref active, 0)) throw new Win32Exception();
                p.ScreenSaver = active;
            }
            SetScreenSaver(0);
        }
        else if (p.ScreenSaver is int prior)
        {
            SetScreenSaver(prior);
            p.ScreenSaver = null;
        }

        static void SetScreenSaver(int active)
        {
            if (!Native.SystemParametersInfo(Native.SPI_SETSCREENSAVEACTIVE, (uint)active, 0, Native.SPIF_UPDATEINIFILE_SENDCHANGE))
                throw new Win32Exception();
        }
    }

    private static void Toasts(Priors p, bool on)
    {
        if (!on && p.Toasts == null) return;
        using var key = Registry.CurrentUser.CreateSubKey(PushKey);
        // An absent value means notifications are on.
        if (on) p.Toasts ??= key.GetValue("ToastEnabled") as int? ?? 1;
        key.SetValue("ToastEnabled", on ? 0 : p.Toasts!.Value, RegistryValueKind.DWord);
        if (!on) p.Toasts = null;
    }

    // ---- radios ----

    /// <summary>Switches the first radio of that kind; returns what WasOn holds afterwards.</summary>
    private static async Task<bool> SetRadioAsync(RadioKind kind, bool on, bool wasOn)
    {
        // Restoring a radio that was off needs nothing.
        if (!on && !wasOn) return false;
        if (await Radio.RequestAccessAsync() != RadioAccessStatus.Allowed)
            throw new InvalidOperationException("access to the radios was denied");
        var radio = (await Radio.GetRadiosAsync()).FirstOrDefault(r => r.Kind == kind)
            ?? throw new InvalidOperationException($"no {kind} radio was found");
        // A held "was on" is kept, so a second turn-on does not record our own Off.
        if (on) wasOn |= radio.State == RadioState.On;
        var status = await radio.SetStateAsync(on ? RadioState.Off : RadioState.On);
        if (status != RadioAccessStatus.Allowed) throw new InvalidOperationException($"the radio refused ({status})");
        return on && wasOn;
    }

    // ---- admin: services and multimedia priority ----

    private static (string Script, Func<bool> Done) Services(Priors p, bool on)
    {
        if (on && p.Services.Count == 0)
            foreach (var (name, mode) in ReadServices()) p.Services[name] = mode.ToString();
        var script = new System.Text.StringBuilder();
        foreach (var (name, prior) in p.Services)
        {
            if (on) script.Append($"Set-Service -Name '{name}' -StartupType Disabled\nStop-Service -Name '{name}' -Force\n");
            else
            {
                script.Append($"Set-Service -Name '{name}' -StartupType {prior}\n");
                if (prior == nameof(ServiceStartMode.Automatic)) script.Append($"Start-Service -Name '{name}'\n");
            }
        }
        var wanted = p.Services.ToDictionary(s => s.Key, s => on ? nameof(ServiceStartMode.Disabled) : s.Value);
        return (script.ToString(), () =>
        {
            var now = ReadServices();
            return wanted.All(w => now.TryGetValue(w.Key, out var mode) && mode.ToString() == w.Value);
        });
    }

    /// <summary>The start types of the listed services that are installed.</summary>
    private static Dictionary<string, ServiceStartMode> ReadServices()
    {
        var all = ServiceController.GetServices();
        try
        {
            return all.Where(s => ServiceNames.Contains(s.ServiceName, StringComparer.OrdinalIgnoreCase))
                      .ToDictionary(s => s.ServiceName, s => s.StartType);
        }
        finally { foreach (var s in all) s.Dispose(); }
    }

    private static (string Script, Func<bool> Done) Latency(Priors p, bool on)
    {
        if (on && p.Extras.Count == 0)
            foreach (var name in LatencyValues.Keys) p.Extras[name] = ReadMultimedia(name)?.ToString() ?? "";
        var script = new System.Text.StringBuilder();
        var wanted = new Dictionary<string, int?>();
        foreach (var (name, prior) in p.Extras)
        {
            string set = $"-Path 'HKLM:\\{MultimediaKey}' -Name '{name}'";
            wanted[name] = on ? LatencyValues[name] : prior.Length == 0 ? null : int.Parse(prior);
            script.Append(wanted[name] is int v
                ? $"Set-ItemProperty {set} -Type DWord -Value {v}\n"
                : $"Remove-ItemProperty {set}\n");
        }
        return (script.ToString(), () => wanted.All(w => ReadMultimedia(w.Key) == w.Value));
    }

    private static int? ReadMultimedia(string name)
    {
        using var key = Registry.LocalMachine.OpenSubKey(MultimediaKey);
        return key?.GetValue(name) as int?;
    }

    // ---- distracting apps ----

    /// <summary>
    /// Asks each listed app to close its window, and kills it when it has none or lingers.
    /// Returns how many of the listed apps were running and closed; an app counts once.
    /// </summary>
    public static int CloseHogs()
    {
        int closed = 0;
        foreach (var name in HogNames)
        {
            bool any = false;
            foreach (var proc in Process.GetProcessesByName(name))
            {
                using (proc)
                {
                    try
                    {
                        if (!proc.CloseMainWindow() || !proc.WaitForExit(3000)) proc.Kill();
                        any |= proc.WaitForExit(3000);
                    }
                    catch (Exception) { }  // gone already, or not ours to close: passed over
                }
            }
            if (any) closed++;
        }
        return closed;
    }
}
