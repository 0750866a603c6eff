/*
 * Runs Engine.WorkAsync and Engine.CloseHogs against real processes. PATH is led by the nearest
 * stubs folder, so the powercfg that Engine calls keeps its schemes and active scheme under a
 * temporary POWERCFG_STATE folder. The power tests apply and restore through that folder and read
 * its active file back, and the hogs test starts a renamed copy of sleep.
 */
using System.Diagnostics;

namespace HostLiveBoost.Tests;

/// <summary>Engine.WorkAsync and CloseHogs, with the stand-ins in stubs/ first on PATH.</summary>
public class EngineTests
{
    private const string Balanced = "381b4222-f694-41f0-9685-ff5bb260df2e";
    /// <summary>
    /// Each instance gets a fresh temporary folder, so each test starts from its own power state.
    /// </summary>
    private readonly string powerState = Path.Combine(Directory.CreateTempSubdirectory().FullName, "power");

    public EngineTests()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        var stubs = Path.Combine(dir.FullName, "stubs");
        var path = Environment.GetEnvironmentVariable("PATH")!;
        // The guard stops PATH from growing each time a test's constructor runs, and the colon
        // separator fits the Linux host these tests assume.
        if (!path.StartsWith(stubs)) Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
        Environment.SetEnvironmentVariable("POWERCFG_STATE", powerState);
    }

    private string ActiveScheme => File.ReadAllText(Path.Combine(powerState, "active")).Trim();

    [Fact]
    public async Task PowerOnSwitchesToACreatedSchemeAndOffPutsTheOriginalBack()
    {
        var start = new Priors();
        var on = await Engine.WorkAsync(new() { "power" }, new(), start);

        Assert.Equal(new[] { "power" }, on.EnabledOK);
        Assert.Empty(on.Logs);
        Assert.Equal(Balanced, on.Priors.PowerScheme);
        Assert.Equal(on.Priors.CreatedScheme, ActiveScheme);
        Assert.Null(start.PowerScheme);  // the Controller's priors are only replaced, never changed

        var created = on.Priors.CreatedScheme!;
        var off = await Engine.WorkAsync(new(), new() { "power" }, on.Priors);

        Assert.Equal(new[] { "power" }, off.DisabledOK);
        Assert.Equal(Balanced, ActiveScheme);
        Assert.False(File.Exists(Path.Combine(powerState, "schemes", created)));
        Assert.Null(off.Priors.PowerScheme);
        Assert.Null(off.Priors.CreatedScheme);
    }

    [Fact]
    public async Task AFailedPowerStepStaysOffAndSaysWhy()
    {
        // With a CreatedScheme already held, Power skips duplication and runs -setactive on it;
        // that call is expected to fail.
        var held = new Priors { CreatedScheme = "00000000-0000-0000-0000-000000000000" };

        var o = await Engine.WorkAsync(new() { "power" }, new(), held);

        Assert.Empty(o.EnabledOK);
        Assert.Contains("could not be applied", Assert.Single(o.Logs));
        Assert.Equal(Balanced, ActiveScheme);
    }

    [Fact]
    public void CloseHogsClosesARunningListedApp()
    {
        var app = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Discord");
        // The copy is named Discord so GetProcessesByName matches it, and with no main window
        // CloseHogs kills it.
        File.Copy("/bin/sleep", app);
        using var proc = Process.Start(app, "60");

        Assert.Equal(1, Engine.CloseHogs());
        Assert.True(proc.WaitForExit(1000));
    }
}
