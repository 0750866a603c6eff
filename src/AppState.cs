/*
 * Persists the app's settings and the system values captured before changes as indented JSON in a
 * per-user application-data folder. Load reads the file and prunes ids the catalog no longer
 * knows. A missing or unreadable file, or one that deserializes to null, yields default state.
 * Save writes a temp file and moves it over the old one, so a reader finds either the old or the
 * new whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HostLiveBoost;

/// <summary>Exactly the original values, captured per-switch the first time each one is turned on.</summary>
public sealed class Priors
{
    public string? PowerScheme { get; set; }  // active plan GUID
    public string? CreatedScheme { get; set; }

    public Dictionary<string, string> Services { get; set; } = new();
    public Dictionary<string, string> Extras { get; set; } = new();
    public int? ScreenSaver { get; set; }
    public int? Toasts { get; set; }
    public bool WifiWasOn { get; set; }
    public bool BluetoothWasOn { get; set; }

    /// <summary>
    /// Deep copy by JSON round trip, so the clone shares no dictionaries with the original; a null
    /// result falls back to an empty Priors.
    /// </summary>
    public Priors Clone() => JsonSerializer.Deserialize<Priors>(JsonSerializer.Serialize(this)) ?? new Priors();
}

public sealed class AppState
{
    public string? CurrentProfile { get; set; }
    public List<string> Enabled { get; set; } = new();
    public Priors Priors { get; set; } = new();
    public Dictionary<string, List<string>> Profiles { get; set; } = Catalog.DefaultProfiles();
    public bool RestoreOnQuit { get; set; } = true;
    public bool AutoMode { get; set; }
    public string AutoProfile { get; set; } = "Concert";
    public bool SessionRunning { get; set; }   // crash sentinel
    public string? HostLivePath { get; set; }
}

public static class Store
{
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HOST LIVE Boost");
    private static string FilePath => Path.Combine(Folder, "state.json");

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static AppState Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var s = JsonSerializer.Deserialize<AppState>(File.ReadAllText(FilePath), Options);
                if (s != null)
                {
                    // "hogs" is dropped from the enabled list on load but kept in profiles, so it
                    // never comes back switched on from a previous run.
                    s.Enabled.RemoveAll(id => !Catalog.KnownIds.Contains(id) || id == "hogs");
                    foreach (var p in s.Profiles.Values)
                        p.RemoveAll(id => !Catalog.KnownIds.Contains(id));
                    return s;
                }
            }
        }
        catch { }
        // Reached on a missing file, a null result or any thrown error, including malformed JSON.
        return new AppState();
    }

    public static void Save(AppState s)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(s, Options));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch { }  // cannot persist — safe to ignore
    }
}
