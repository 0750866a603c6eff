/*
 * Saves an AppState and loads it back to check what Load keeps and drops, and feeds it malformed
 * JSON to check the fallback. Each instance points XDG_CONFIG_HOME at a new temporary folder.
 */
namespace HostLiveBoost.Tests;

/// <summary>The state file, through Store.Save and Store.Load as the Controller uses them.</summary>
public class StoreTests
{
    private readonly string stateFile;

    public StoreTests()
    {
        // ApplicationData follows XDG_CONFIG_HOME on Linux, so no real state is touched.
        var home = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        stateFile = Path.Combine(Store.Folder, "state.json");
    }

    [Fact]
    public void SavedStateComesBackWithoutUnknownIdsAndWithoutHogsEnabled()
    {
        // retired is not a known id. The assertions expect Enabled to lose both it and hogs, while
        // the profile keeps hogs and drops only retired.
        var s = new AppState
        {
            Enabled = { "power", "hogs", "retired" },
            Profiles = { ["Mine"] = new() { "hogs", "retired", "wifi" } },
            AutoMode = true,
        };
        s.Priors.PowerScheme = "381b4222-f694-41f0-9685-ff5bb260df2e";
        Store.Save(s);

        var back = Store.Load();

        Assert.Equal(new[] { "power" }, back.Enabled);
        Assert.Equal(new[] { "hogs", "wifi" }, back.Profiles["Mine"]);
        Assert.True(back.AutoMode);
        Assert.Equal(s.Priors.PowerScheme, back.Priors.PowerScheme);
    }

    [Fact]
    public void UnreadableStateGivesAFreshStateWithTheDefaultProfiles()
    {
        Directory.CreateDirectory(Store.Folder);
        File.WriteAllText(stateFile, "{ not json");

        var back = Store.Load();

        Assert.Empty(back.Enabled);
        // Both sides are ordered, so the check does not depend on dictionary or list order, and
        // Concert must hold every known id.
        Assert.Equal(new[] { "Concert", "Rehearsal" }, back.Profiles.Keys.Order());
        Assert.Equal(Catalog.KnownIds.Order(), back.Profiles["Concert"].Order());
    }
}
