namespace HostLiveBoost;

/// <summary>One switch as the window shows it. Admin marks the ones that need the elevated script.</summary>
public sealed record Tweak(string Id, string Glyph, string Title, string Detail, bool Admin = false);

/// <summary>The fixed list of switches and the id sets the Controller and the Store work from.</summary>
public static class Catalog
{
    /// <summary>The rows in display order.</summary>
    public static IReadOnlyList<Tweak> All { get; } = new[]
    {
        new Tweak("power", "⚡", "Ultimate Performance power plan",
            "Switches to a high-performance power plan. Turn it off to return to your own plan."),
        new Tweak("nosleep", "☕", "Keep awake",
            "Keeps the computer and the display from sleeping. Turn it off to allow sleep again."),
        new Tweak("screensaver", "🖥", "No screen saver",
            "Switches the screen saver off. Turn it off to restore your screen saver setting."),
        new Tweak("toasts", "🔕", "No notifications",
            "Silences Windows notifications. Turn it off to let them show again."),
        new Tweak("services", "⚙", "Pause background services",
            "Stops Windows Update, Windows Search and SysMain. Turn it off to restore how they start.",
            Admin: true),
        new Tweak("latency", "🎚", "Multimedia priority",
            "Gives audio and network traffic full priority. Turn it off to restore the original values.",
            Admin: true),
        new Tweak("bluetooth", "🔵", "Bluetooth off",
            "Turns the Bluetooth radio off. Turn it off to switch it back on if it was on."),
        new Tweak("wifi", "📶", "Wi-Fi off",
            "Turns the Wi-Fi radio off. Turn it off to switch it back on if it was on."),
        new Tweak("hogs", "🧹", "Close distracting apps",
            "Closes chat, sync, music and game-launcher apps once. They are not reopened."),
    };

    public static IReadOnlySet<string> KnownIds { get; } = All.Select(t => t.Id).ToHashSet();

    /// <summary>What Boost turns on: everything but Wi-Fi, which may carry the stream, and hogs.</summary>
    public static IReadOnlySet<string> MasterIds { get; } = new HashSet<string>
        { "power", "nosleep", "screensaver", "toasts", "services", "latency", "bluetooth" };

    /// <summary>The ids the Controller handles itself instead of handing them to the Engine.</summary>
    public static IReadOnlySet<string> Direct { get; } = new HashSet<string> { "nosleep", "hogs" };

    /// <summary>A new dictionary on each call, so a state can change its profiles freely.</summary>
    public static Dictionary<string, List<string>> DefaultProfiles() => new()
    {
        ["Concert"] = All.Select(t => t.Id).ToList(),
        ["Rehearsal"] = new() { "power", "nosleep", "screensaver", "toasts" },
    };
}
