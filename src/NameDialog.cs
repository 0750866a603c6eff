/*
 * Modal dialog, built entirely in code, that asks for a profile name. Existing names fill an
 * editable combo box whose text starts at the suggestion, so a user can pick a name to overwrite
 * or type a new one. Save stores the trimmed text in Result and closes with true only when that
 * text is non-empty.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace HostLiveBoost;

/// <summary>Asks for a profile name, with existing names offered as editable suggestions.</summary>
internal sealed class NameDialog : Window
{
    public string? Result { get; private set; }
    private readonly ComboBox box = new() { IsEditable = true, Margin = new Thickness(0, 10, 0, 14) };

    public NameDialog(IEnumerable<string> names, string suggestion)
    {
        Title = "Save profile";
        Width = 380; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;

        var stack = new StackPanel { Margin = new Thickness(18) };
        stack.Children.Add(new TextBlock
        {
            Text = "Choose a profile name. Pick an existing one to overwrite it, or type a new name.",
            TextWrapping = TextWrapping.Wrap
        });
        foreach (var n in names) box.Items.Add(n);
        box.Text = suggestion;
        stack.Children.Add(box);

        var save   = new Button { Content = "Save",   Width = 84, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "Cancel", Width = 84, IsCancel = true };
        // Setting DialogResult closes the dialog either way; a blank name closes it with false,
        // which SaveProfile treats like cancel.
        save.Click   += (_, _) => { Result = box.Text.Trim(); DialogResult = Result.Length > 0; };
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        row.Children.Add(save); row.Children.Add(cancel);
        stack.Children.Add(row);

        Content = stack;
        Loaded += (_, _) => box.Focus();
    }
}
