/*
 * Shows a borderless, fixed-width modal message box with a title, a scrollable message and one or
 * two buttons, and reports whether the user accepted it. Show builds the dialog, centres it on a
 * visible owner and returns true only when the accept button set DialogResult to true. The cancel
 * button, Escape or any other close gives false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WELVORO.Windows.UI;

internal sealed class AppDialog : Window
{
    internal AppDialog(string message, string title, string accept = "知道了", string? cancel = null)
    {
        Title = title; Width = 460; SizeToContent = SizeToContent.Height;
        // The window never grows past the screen's work area, and the scroll viewer below is
        // capped 220 units lower. With a 1040-high work area the message scrolls past 820 while
        // the title and buttons stay in view.
        MaxHeight = SystemParameters.WorkArea.Height;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        // WPF only allows AllowsTransparency with WindowStyle.None, and the transparent background
        // lets the Border's rounded corners show.
        AllowsTransparency = true; Background = System.Windows.Media.Brushes.Transparent;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var panel = new StackPanel { Margin = new Thickness(28) };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeights.SemiBold,
            Foreground = NoticeCard.Ink, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14) });
        panel.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = Math.Max(100, SystemParameters.WorkArea.Height - 220),
            Content = new TextBlock
            {
                Text = message,
                FontSize = 14, LineHeight = 23, Foreground = NoticeCard.Ink, TextWrapping = TextWrapping.Wrap,
            },
        });
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 24, 0, 0) };
        // The cancel button is added first, so it sits to the left of the accept button in the
        // right-aligned row.
        if (cancel is not null) {
            var button = NoticeCard.ActionButton(cancel, false);
            button.IsCancel = true; button.Margin = new Thickness(0, 0, 10, 0);
            button.Click += delegate { DialogResult = false; }; row.Children.Add(button);
        }
        var acceptButton = NoticeCard.ActionButton(accept, true);
        // Enter triggers accept only in the one-button form.
        acceptButton.IsDefault = cancel is null;
        acceptButton.Click += (_, _) => DialogResult = true; row.Children.Add(acceptButton);
        panel.Children.Add(row);
        Content = new Border { CornerRadius = new CornerRadius(4), Background = System.Windows.Media.Brushes.White, BorderBrush = NoticeCard.Accent, BorderThickness = new Thickness(1,4,1,1), Child = panel };
        // Escape closes with false even when there is no cancel button.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; } };
        // With no title bar, dragging starts only from the text blocks, so button clicks never
        // start DragMove.
        MouseLeftButtonDown += (_, e) => { if (e.OriginalSource is TextBlock) DragMove(); };
    }

    internal static bool Show(string message, string title = "如影随形背单词", Window? owner = null, string accept = "知道了", string? cancel = null)
    {
        var dialog = new AppDialog(message, title, accept, cancel);
        if (owner?.IsVisible == true) { dialog.Owner = owner; dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        // ShowDialog returns a nullable bool, and a null result counts as not accepted.
        return dialog.ShowDialog() == true;
    }
}
