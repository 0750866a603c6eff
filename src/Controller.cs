/*
 * Keeps one shared controller that tracks which optimization ids are enabled, saves them through
 * Store, and applies changes by comparing a target set with the current one. "nosleep" and "hogs"
 * are handled here; the other ids, minus those in Catalog.Direct, go to Engine.WorkAsync on a pool
 * thread, and only ids it reports as succeeded change the enabled set. A three-second dispatcher
 * timer watches the HOST LIVE process and, in auto mode, applies the auto profile when the process
 * starts and clears everything when it stops. A SessionRunning flag, set at startup and cleared in
 * PrepareQuitAsync, lets the next launch detect an unclean exit. Changed fires after state changes
 * so the UI can refresh.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace HostLiveBoost;

public sealed class Controller
{
    private const string HostProcess = "HOST LIVE";

    public static Controller I { get; } = new();
    public AppState S { get; }
    public HashSet<string> Enabled { get; private set; }
    public bool Busy { get; private set; }
    public bool AppRunning { get; private set; }
    public int RecoveryCount { get; private set; }
    public string Message { get; private set; } = "";
    public bool MasterOn => Catalog.MasterIds.IsSubsetOf(Enabled);
    /// <summary>
    /// Ids outside MasterIds are not counted, even when enabled.
    /// </summary>
    public int ActiveCount => Enabled.Count(Catalog.MasterIds.Contains);
    public IEnumerable<string> ProfileNames => S.Profiles.Keys.OrderBy(x=>x,StringComparer.CurrentCultureIgnoreCase);

    public event Action? Changed;

    /// <summary>
    /// Matches by process name without extension and disposes every returned Process, since only
    /// the count matters.
    /// </summary>
    private static bool IsHostRunning()
    {
        Process[] ps = Process.GetProcessesByName(HostProcess);
        bool r = ps.Length>0;
        foreach (var x in ps) x.Dispose();
        return r;
    }

    private readonly System.Windows.Threading.DispatcherTimer tick=new(){Interval=TimeSpan.FromSeconds(3)};

    /// <summary>
    /// SessionRunning still true here means the last run never reached PrepareQuitAsync, so
    /// leftover ids are offered for recovery. The flag is set and saved before the timer starts.
    /// Execution state does not outlast the process, so "nosleep" is re-applied. Because wasRunning
    /// starts false, a host already running counts as newly started on the first tick.
    /// </summary>
    private Controller()
    {
        S=Store.Load();
        Enabled=new HashSet<string>(S.Enabled);
        if(S.AutoProfile.Length==0 || !S.Profiles.ContainsKey(S.AutoProfile))
            S.AutoProfile=ProfileNames.FirstOrDefault()??"";
        if(S.SessionRunning && Enabled.Count>0) RecoveryCount=Enabled.Count;
        S.SessionRunning=true;
        Store.Save(S);
        if(Enabled.Contains("nosleep")) StartNoSleep();
        AppRunning=IsHostRunning();
        wasRunning=false;
        tick.Tick+=(_,_)=>Tick();
        tick.Start();
    }

    private bool wasRunning, autoApplied;

    /// <summary>
    /// Turning on keeps the current ids and adds every master id; turning off clears everything,
    /// including ids that are not master ids.
    /// </summary>
    public Task SetMasterAsync(bool on)=>
        ApplyAsync(on?new HashSet<string>(Enabled.Union(Catalog.MasterIds)):new HashSet<string>());

    public Task SetAsync(string id,bool on)
    {
        var t=new HashSet<string>(Enabled);
        if(on)t.Add(id);else t.Remove(id);
        return ApplyAsync(t);
    }

    /// <summary>
    /// A call made while Busy is dropped, not queued. The result starts from the current set, so an
    /// id the engine fails to change keeps its old state. Example: current {a, nosleep}, target {a,
    /// b} gives en {b} and dis {nosleep}, so sleep blocking stops and b goes to the engine unless
    /// it is in Catalog.Direct.
    /// </summary>
    public async Task ApplyAsync(HashSet<string> target)
    {
        if(Busy)return;
        Busy=true;Changed?.Invoke();
        try{
            var cur=new HashSet<string>(Enabled);
            var en=new HashSet<string>(target.Except(cur));
            var dis=new HashSet<string>(cur.Except(target));
            var result=new HashSet<string>(cur);
            var notes=new List<string>();

            if(en.Contains("nosleep")){StartNoSleep();result.Add("nosleep");}
            if(dis.Contains("nosleep")){StopNoSleep();result.Remove("nosleep");}
            if(en.Contains("hogs")){var n=Engine.CloseHogs();result.Add("hogs");
                notes.Add(n==0?"No distracting apps are running.":$"Apps closed: {n}.");}
            if(dis.Contains("hogs"))result.Remove("hogs");
            en.ExceptWith(Catalog.Direct);dis.ExceptWith(Catalog.Direct);

            if(en.Count>0||dis.Count>0){
                var priors=S.Priors;
                // Priors are read before the pool thread starts and replaced by the engine's
                // returned copy.
                var o=await Task.Run(()=>Engine.WorkAsync(en,dis,priors));
                result.UnionWith(o.EnabledOK);result.ExceptWith(o.DisabledOK);
                S.Priors=o.Priors;notes.AddRange(o.Logs);
            }
            Enabled=result;S.Enabled=result.OrderBy(x=>x).ToList();Store.Save(S);
            Message=notes.Count>0?string.Join(" ",notes):
                result.Count==0?"Everything restored to its original state.":"Settings applied.";
        }catch(Exception e){Message="Something went wrong: "+e.Message;}
        finally{Busy=false;Changed?.Invoke();}
    }

    private void StartNoSleep()=>Native.SetThreadExecutionState(Native.ES_CONTINUOUS|Native.ES_SYSTEM_REQUIRED|Native.ES_DISPLAY_REQUIRED);
    private void StopNoSleep()=>Native.SetThreadExecutionState(Native.ES_CONTINUOUS);

    // Profiles
    public async Task ApplyProfileAsync(string name)
    {
        // CurrentProfile is recorded before the apply, even if the apply later changes only some
        // ids.
        if(Busy||!S.Profiles.TryGetValue(name,out var ids))return;
        S.CurrentProfile=name;
        await ApplyAsync(new HashSet<string>(ids));
    }
    public void SaveProfile(string name)
    {
        S.CurrentProfile=name;
        // "hogs" is never stored, so applying a profile never closes apps.
        S.Profiles[name]=Enabled.Where(i=>i!="hogs").OrderBy(x=>x).ToList();
        Store.Save(S);Message="Profile \""+name+"\" saved.";Changed?.Invoke();
    }
    public void DeleteProfile(string name)
    {
        S.Profiles.Remove(name);if(S.CurrentProfile==name)S.CurrentProfile=null;
        if(S.AutoProfile==name)S.AutoProfile=ProfileNames.FirstOrDefault()??"";
        Store.Save(S);Changed?.Invoke();
    }
    /// <summary>
    /// Falls back to a saved profile whose ids equal the enabled set without "hogs"; with no match,
    /// the null key becomes "".
    /// </summary>
    public string SuggestProfileName()
    {
        if(S.CurrentProfile!=null)return S.CurrentProfile;
        var now=Enabled.Where(i=>i!="hogs").ToHashSet();
        return S.Profiles.FirstOrDefault(p=>p.Value.ToHashSet().SetEquals(now)).Key??"";
    }

    // Settings
    public void   SetRestoreOnQuit(bool v){S.RestoreOnQuit=v;Store.Save(S);}
    public void   SetAutoProfile(string name){S.AutoProfile=name;Store.Save(S);Changed?.Invoke();}
    public async Task SetAutoModeAsync(bool on)
    {
        S.AutoMode=on;Store.Save(S);
        // Applies at once only when the host is already running and nothing is enabled, the same
        // condition the timer uses.
        if(on && AppRunning && Enabled.Count==0 && !Busy)
        {autoApplied=true;await ApplyProfileAsync(S.AutoProfile);}
        Changed?.Invoke();
    }
    public bool LaunchAtLogin
    {
        get
        {
            // Only the presence of the value counts; any registry error reads as off.
            try{using var k=Registry.CurrentUser.OpenSubKey(RunKey);return k?.GetValue(RunName)!=null;}
            catch{return false;}
        }
    }
    public void SetLaunchAtLogin(bool on)
    {
        try
        {
            using var k=Registry.CurrentUser.CreateSubKey(RunKey)!;
            // With no process path, nothing is written. DeleteValue with false does not throw when
            // the value is absent.
            if(on){string? exe=Environment.ProcessPath;if(exe!=null)k.SetValue(RunName,"\""+exe+"\" --tray");}
            else k.DeleteValue(RunName,false);
        }catch(Exception e){Message="Could not change the startup entry: "+e.Message;}
        Changed?.Invoke();
    }

    // Recovery
    public async Task RecoverAsync(){RecoveryCount=0;await ApplyAsync(new HashSet<string>());}
    public void KeepAfterCrash(){RecoveryCount=0;Changed?.Invoke();}

    private const string RunKey="Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    private const string RunName="HOST LIVE Boost";

    /// <summary>
    /// wasRunning is updated only when not Busy, so a start or stop seen during an apply is handled
    /// on a later tick. autoApplied limits auto-clearing to sessions that auto mode started.
    /// </summary>
    private void Tick()
    {
        bool run=IsHostRunning();AppRunning=run;
        if(!Busy)
        {
            if(S.AutoMode && run && !wasRunning && Enabled.Count==0)
            {autoApplied=true;_=ApplyProfileAsync(S.AutoProfile);}
            else if(S.AutoMode && !run && wasRunning && autoApplied)
            {autoApplied=false;_=ApplyAsync(new HashSet<string>());}
            wasRunning=run;
        }
        Changed?.Invoke();
    }
    /// <summary>
    /// The saved path is tried first; the first non-empty candidate that exists wins.
    /// </summary>
    private string? FindHostLive()=>new[]
    {
        S.HostLivePath,
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),HostProcess,"HOST LIVE.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),HostProcess,"HOST LIVE.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs",HostProcess,"HOST LIVE.exe")
    }.FirstOrDefault(c=>!string.IsNullOrEmpty(c)&&File.Exists(c));

    /// <summary>
    /// Returns true once a path is found, even if starting it fails; Message tells which happened.
    /// </summary>
    public bool TryLaunchHost(string? chosenPath=null)
    {
        if(chosenPath!=null && File.Exists(chosenPath)){S.HostLivePath=chosenPath;Store.Save(S);}
        string? path=FindHostLive();
        if(path==null)return false;
        try{Process.Start(new ProcessStartInfo(path){UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(path)});
            Message="App launched.";}
        catch(Exception e){Message="Could not start HOST LIVE: "+e.Message;}
        Changed?.Invoke();return true;
    }

    public async Task PrepareQuitAsync()
    {
        // Wait for an in-flight action to finish so we don't shut down mid-work.
        while(Busy) await Task.Delay(100);

        if(S.RestoreOnQuit && Enabled.Count>0)
            await ApplyAsync(new HashSet<string>());
        // Releases sleep blocking only when nothing is enabled, for example after the restore
        // above.
        if(Enabled.Count==0) StopNoSleep();

        S.SessionRunning=false;
        Store.Save(S);
    }
}

/// <summary>
/// Result of an engine run: ids it enabled or disabled, the updated priors, and log lines that
/// ApplyAsync adds to Message.
/// </summary>
public sealed class Outcome
{
    public HashSet<string> EnabledOK { get; } = new();
    public HashSet<string> DisabledOK { get; } = new();
    public Priors Priors { get; set; } = new();
    public List<string> Logs { get; } = new();
}
