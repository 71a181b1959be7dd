/*
 * Shows a modal WPF dialog for a crash or a support request, built from a CrashPrompt, and returns
 * the person's choice as a CrashAnswer. Show moves the work onto the application's dispatcher
 * thread when needed and returns null if there is no application or anything throws. ShowHere
 * picks the wording by mode, builds the window in code, and lets each button's click handler
 * record the answer before closing. In CrashAlreadySent mode there are no note, contact or
 * checkbox controls, and the lone OK button reports Send as false.
 */
namespace BravoTra.Diagnostics;

/// <summary>What to say and show. AppName is all the app gives us; the wording is ours.</summary>
public sealed record CrashPrompt(CrashPromptMode Mode, string AppName, string Preview, bool AutoSend);

/// <summary>What the person chose.</summary>
public sealed record CrashAnswer(bool Send, string Note, string Contact, bool AlwaysSend);

/// <summary>The dialog itself.</summary>
public static class CrashDialog
{
    /// <summary>Ask from any thread; blocks until they answer.</summary>
    public static CrashAnswer? Show(CrashPrompt prompt)
    {
        try
        {
            var app = System.Windows.Application.Current;
            if (app == null) return null;
            // Dispatcher.Invoke blocks the calling thread until ShowHere returns on the UI thread,
            // so a background crash handler waits here for the person's answer.
            return app.Dispatcher.CheckAccess() ? ShowHere(prompt) : app.Dispatcher.Invoke(() => ShowHere(prompt));
        }
        catch (Exception) { return null; }
    }

    static CrashAnswer? ShowHere(CrashPrompt p)
    {
        // Only CrashAlreadySent turns asking off, and asking decides whether the input boxes, the
        // checkbox and a Send button appear.
        bool asking = p.Mode != CrashPromptMode.CrashAlreadySent;
        // The discard arm supplies the send-logs wording, so SendLogs and any mode not named above
        // land there.
        var (title, headline, lead) = p.Mode switch
        {
            CrashPromptMode.Crash => (p.AppName + " has to close", "Sorry, " + p.AppName + " ran into a problem and has to close.", "Sending us the details helps us fix it quickly. Nothing else on your PC is sent."),
            CrashPromptMode.CrashAlreadySent => (p.AppName + " has to close", "Sorry, " + p.AppName + " ran into a problem and has to close.", "The details were sent to us automatically so we can fix it. You can turn this off in Settings."),
            CrashPromptMode.Pending => (p.AppName + " closed unexpectedly", p.AppName + " closed unexpectedly last time.", "Would you like to send us the details so we can fix it? Nothing else on your PC is sent."),
            _ => ("Send logs to support", "Tell us what went wrong and we'll take a look.", "Your recent log is sent with your note, so we can see what happened. Nothing else on your PC is sent."),
        };

        var window = new System.Windows.Window
        {
            Title = title, Width = 560, SizeToContent = System.Windows.SizeToContent.Height,
            ResizeMode = System.Windows.ResizeMode.NoResize, WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
            ShowInTaskbar = true, Topmost = true
        };
        // Follow the app's light/dark theme when the app uses the usual theme resource names.
        foreach (var (key, prop) in new[] { ("ApplicationBackgroundBrush", System.Windows.Controls.Control.BackgroundProperty), ("TextFillColorPrimaryBrush", System.Windows.Controls.Control.ForegroundProperty) })
            if (System.Windows.Application.Current.TryFindResource(key) is System.Windows.Media.Brush brush) window.SetValue(prop, brush);
        // The dialog is centred over the main window only when that window is visible; otherwise
        // it stays centred on screen, and any failure while setting the owner is ignored.
        try { if (System.Windows.Application.Current.MainWindow is { IsVisible: true } owner && owner != window) { window.Owner = owner; window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner; } } catch (Exception) { }

        var body = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20) };
        body.Children.Add(new System.Windows.Controls.TextBlock { Text = headline, FontSize = 16, FontWeight = System.Windows.FontWeights.SemiBold, TextWrapping = System.Windows.TextWrapping.Wrap });
        body.Children.Add(new System.Windows.Controls.TextBlock { Text = lead, Margin = new System.Windows.Thickness(0, 8, 0, 12), TextWrapping = System.Windows.TextWrapping.Wrap });

        System.Windows.Controls.TextBox? note = null, contact = null;
        if (asking)
        {
            body.Children.Add(new System.Windows.Controls.TextBlock { Text = p.Mode == CrashPromptMode.SendLogs ? "What happened?" : "What were you doing? (optional)" });
            body.Children.Add(note = new System.Windows.Controls.TextBox { AcceptsReturn = true, TextWrapping = System.Windows.TextWrapping.Wrap, Height = 60, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto });
            body.Children.Add(new System.Windows.Controls.TextBlock { Text = "Your email, if you'd like a reply (optional)", Margin = new System.Windows.Thickness(0, 8, 0, 0) });
            body.Children.Add(contact = new System.Windows.Controls.TextBox());
        }
        body.Children.Add(new System.Windows.Controls.Expander
        {
            Header = asking ? "What will be sent" : "What was sent", Margin = new System.Windows.Thickness(0, 10, 0, 0),
            Content = new System.Windows.Controls.TextBox
            {
                Text = p.Preview, IsReadOnly = true,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 11, Height = 180,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
            }
        });
        // The checkbox is created in every mode because the click handler reads it, but it is only
        // shown for asking crash modes, so elsewhere the answer's AlwaysSend simply echoes
        // p.AutoSend.
        var always = new System.Windows.Controls.CheckBox { Content = "Always send reports automatically", IsChecked = p.AutoSend, Margin = new System.Windows.Thickness(0, 10, 0, 0) };
        if (asking && p.Mode != CrashPromptMode.SendLogs)
        {
            body.Children.Add(always);
        }

        var buttons = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(0, 16, 0, 0) };
        CrashAnswer? answer = null;
        System.Windows.Controls.Button Make(string text, bool send, bool isDefault)
        {
            // IsCancel goes only to the non-send button of an asking dialog, so Escape acts as
            // Don't send or Cancel there, while the OK-only dialog has no cancel button.
            var b = new System.Windows.Controls.Button { Content = text, MinWidth = 96, Padding = new System.Windows.Thickness(12, 4, 12, 4), Margin = new System.Windows.Thickness(8, 0, 0, 0), IsDefault = isDefault, IsCancel = !send && asking };
            // Because of send && asking, the OK button can never report Send as true. The note and
            // contact boxes are null when not asking, so their text comes back as empty strings.
            b.Click += (_, _) => { answer = new CrashAnswer(send && asking, note?.Text.Trim() ?? "", contact?.Text.Trim() ?? "", always.IsChecked == true); window.Close(); };
            return b;
        }
        if (asking) { buttons.Children.Add(Make("Send", send: true, isDefault: true)); buttons.Children.Add(Make(p.Mode == CrashPromptMode.SendLogs ? "Cancel" : "Don't send", send: false, isDefault: false)); }
        else buttons.Children.Add(Make("OK", send: false, isDefault: true));
        body.Children.Add(buttons);

        window.Content = body;
        // ShowDialog returns once a button closes the window or the title-bar close is used. The
        // title-bar close leaves answer null, the same result Show gives on failure.
        window.ShowDialog();
        return answer;
    }
}
