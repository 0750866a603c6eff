/*
 * Main window that paints the shared Controller's state and hands every user action back to it.
 * The constructor builds one row model per catalog tweak, binds them to the list and subscribes to
 * the controller's Changed event, so any change repaints the whole window through Refresh. Click
 * handlers either forward straight to a Controller method or first collect a choice through a
 * popup menu, a confirmation box, the name dialog or a file picker. Closing only hides the window
 * until the app is quitting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace HostLiveBoost;

/// <summary>
/// A focused window — every change happens the moment you flip it.
/// Code-behind holds no business logic; it only paints state and forwards clicks.
/// </summary>
public partial class MainWindow : Window
{
    private static Controller C => Controller.I;
    /// <summary>
    /// Built once; Refresh re-notifies these same objects instead of recreating them.
    /// </summary>
    private readonly List<TweakVM> rows = Catalog.All.Select(t => new TweakVM(t)).ToList();

    public MainWindow()
    {
        InitializeComponent();
        TweakList.ItemsSource = rows;
        // Changed may be raised off the UI thread; Dispatcher.Invoke runs the repaint on the UI
        // thread and makes the raiser wait until it finishes.
        C.Changed += () => Dispatcher.Invoke(Refresh);
        Refresh();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling the close and hiding keeps the window object alive for reuse; only when
        // App.Quitting is set does the close go through.
        if (!App.Quitting) { e.Cancel = true; Hide(); }
        base.OnClosing(e);
    }

    private void Refresh()
    {
        foreach (var r in rows) r.Refresh();

        MasterSwitch.IsChecked = C.MasterOn;
        // While the controller is busy, the controls here that start a change are disabled, and
        // rows follow through their CanToggle binding.
        MasterSwitch.IsEnabled = !C.Busy;
        MasterGlyph.Foreground = C.MasterOn ? (System.Windows.Media.Brush)FindResource("Accent")
                                            : (System.Windows.Media.Brush)FindResource("Muted");
        MasterCard.BorderBrush = C.MasterOn ? (System.Windows.Media.Brush)FindResource("Accent")
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(58, 58, 68));
        // Example: with 3 of 8 master ids active the text ends "(3/8 active)".
        MasterText.Text = $"Turns on all recommended settings. Turn it off to restore everything. " +
                          $"({C.ActiveCount}/{Catalog.MasterIds.Count} active)";

        // The banner shows only when a previous run left settings on; its text is rewritten even
        // while hidden.
        RecoveryBanner.Visibility = C.RecoveryCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        RecoveryText.Text = $"HOST LIVE Boost closed unexpectedly while {C.RecoveryCount} setting(s) were on.";

        ProfileLabel.Text  = C.S.CurrentProfile != null ? "Profile: " + C.S.CurrentProfile : "Profiles";
        ApplyButton.IsEnabled = ManageButton.IsEnabled = !C.Busy;

        RunDot.Fill  = C.AppRunning ? System.Windows.Media.Brushes.LimeGreen : System.Windows.Media.Brushes.Gray;
        RunText.Text = C.AppRunning ? "HOST LIVE is running" : "HOST LIVE is not running";
        LaunchButton.IsEnabled = !C.AppRunning && !C.Busy;

        RestoreCheck.IsChecked  = C.S.RestoreOnQuit;
        AutoCheck.IsChecked     = C.S.AutoMode;
        AutoProfileButton.Content = string.IsNullOrEmpty(C.S.AutoProfile) ? "(none)" : C.S.AutoProfile;
        AutoProfileButton.IsEnabled = C.S.AutoMode;
        LoginCheck.IsChecked    = C.LaunchAtLogin;

        MessageText.Text        = C.Message;
    }

    // ---- Events ----

    private async void Toggle_Click(object sender, RoutedEventArgs e)
    {
        var c = (ToggleButton)sender;
        // Tag holds the tweak id, and IsChecked already reflects the state the click moved to.
        await C.SetAsync((string)c.Tag, c.IsChecked == true);
    }

    private async void Master_Click(object sender, RoutedEventArgs e)
        => await C.SetMasterAsync(MasterSwitch.IsChecked == true);

    /// <summary>Shows a menu of named items anchored to a button.</summary>
    private void ShowMenu(FrameworkElement anchor, IEnumerable<(string Title, Action Click)> items)
    {
        // Placement is relative to the anchor, so the menu drops below the pressed button; each
        // item just calls its action.
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
        foreach (var it in items)
        {
            var mi = new MenuItem { Header = it.Title };
            mi.Click += (_, _) => it.Click();
            menu.Items.Add(mi);
        }
        menu.IsOpen = true;
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
        => ShowMenu(ApplyButton, C.ProfileNames.Select(n =>
              (n, (Action)(async () => await C.ApplyProfileAsync(n)))));

    private void Manage_Click(object sender, RoutedEventArgs e)
    {
        // Save always comes first, followed by one delete entry per existing profile.
        var items = new List<(string, Action)> { ("Save current settings as…", () => SaveProfile()) };
        items.AddRange(C.ProfileNames.Select(n =>
            ($"Delete \"{n}\"", (Action)(() => ConfirmDelete(n)))));
        ShowMenu(ManageButton, items);
    }

    private void ConfirmDelete(string name)
    {
        // Deletion happens only on an explicit Yes; No or closing the box leaves the profile.
        if (MessageBox.Show(this, $"Delete profile \"{name}\"?", "HOST LIVE Boost",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            C.DeleteProfile(name);
    }

    private void SaveProfile()
    {
        var dlg = new NameDialog(C.ProfileNames, C.SuggestProfileName()) { Owner = this };
        if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.Result))
            C.SaveProfile(dlg.Result!);
    }

    private void AutoProfile_Click(object sender, RoutedEventArgs e)
        => ShowMenu(AutoProfileButton, C.ProfileNames
              .Select(n => (n, (Action)(() => C.SetAutoProfile(n)))));

    private void Launch_Click(object sender, RoutedEventArgs e)
    {
        // The known path is tried first; the file picker appears only when no executable is found.
        if (C.TryLaunchHost()) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title  = "Locate HOST LIVE.exe",
            Filter = "HOST LIVE|HOST LIVE.exe|Programs|*.exe"
        };
        // A second TryLaunchHost attempt uses the picked file; cancelling the picker launches
        // nothing.
        if (dlg.ShowDialog(this) == true) C.TryLaunchHost(dlg.FileName);
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
        => C.SetRestoreOnQuit(RestoreCheck.IsChecked == true);

    private async void Auto_Click(object sender, RoutedEventArgs e)
        => await C.SetAutoModeAsync(AutoCheck.IsChecked == true);

    private void Login_Click(object sender, RoutedEventArgs e)
        => C.SetLaunchAtLogin(LoginCheck.IsChecked == true);

    private async void Recover_Click(object sender, RoutedEventArgs e)
        => await C.RecoverAsync();

    private void Keep_Click(object sender, RoutedEventArgs e)
        => C.KeepAfterCrash();
}
