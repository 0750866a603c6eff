using System.Windows;
using Forms = System.Windows.Forms;

namespace HostLiveBoost;

/// <summary>
/// The start: the window and a tray icon. Closing the window only hides it; Quit in the tray is
/// the one way out, and it restores what it should before the process ends.
/// </summary>
public partial class App : Application
{
    /// <summary>Read by MainWindow.OnClosing: only while quitting may the window really close.</summary>
    public static bool Quitting { get; private set; }

    private Forms.NotifyIcon? tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The window creates Controller.I and its timer, so auto mode runs from the tray too.
        MainWindow = new MainWindow();

        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => ShowWindow());
        menu.Items.Add("Quit", null, async (_, _) => await QuitAsync());
        tray = new Forms.NotifyIcon
        {
            Icon = SystemIcons.Application, Text = MainWindow.Title,
            ContextMenuStrip = menu, Visible = true
        };
        tray.DoubleClick += (_, _) => ShowWindow();

        // The Run key starts the app with --tray, so a login does not pop the window up.
        if (!e.Args.Contains("--tray")) ShowWindow();
    }

    private void ShowWindow()
    {
        MainWindow.Show();
        if (MainWindow.WindowState == WindowState.Minimized) MainWindow.WindowState = WindowState.Normal;
        MainWindow.Activate();
    }

    private async Task QuitAsync()
    {
        Quitting = true;
        // Restores everything when RestoreOnQuit is set, and clears the crash sentinel.
        await Controller.I.PrepareQuitAsync();
        // Hidden before the process ends, or the icon lingers in the tray until hovered.
        tray!.Visible = false;
        tray.Dispose();
        Shutdown();
    }
}
