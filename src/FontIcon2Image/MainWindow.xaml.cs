/*
 * Acts as the code-behind of the main window, passing UI events to MainViewModel: search box keys,
 * glyph list selection and input, tab switches, file drops and the settings menu. It sizes the
 * window from AppSettings on construction, and SaveState writes view model state and window bounds
 * back. An update badge follows the view model's update checker. RefreshUpdate is subscribed to
 * its Changed event, run once to paint the current state, and then the checker is started. The
 * checker is stopped when the window closes. On closing, any running export is cancelled before
 * state is saved.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using BravoTra.Diagnostics;
using FontIcon2Image.Models;
using FontIcon2Image.Services;
using FontIcon2Image.ViewModels;
using FontIcon2Image.Views;

namespace FontIcon2Image;

public partial class MainWindow : Window
{
    /// <summary>
    /// Also set as DataContext, so bindings and these handlers act on the same instance.
    /// </summary>
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// Read once by RestoreWindowSize and written back only in SaveState.
    /// </summary>
    private readonly AppSettings _settings;

    public MainWindow(MainViewModel viewModel, AppSettings settings)
    {
        InitializeComponent();

        _viewModel = viewModel;
        _settings = settings;
        DataContext = viewModel;

        // This runs after InitializeComponent, so MinWidth and MinHeight from markup are already
        // set when the size is clamped.
        RestoreWindowSize();

        // Ctrl+F takes you back to the search field.
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Find, (_, _) => FocusSearch()));
        InputBindings.Add(new KeyBinding(ApplicationCommands.Find, Key.F, ModifierKeys.Control));

        // A new set of glyphs scrolls the list back to the top.
        viewModel.PropertyChanged += (_, e) =>
        {
            // The count check keeps Items[0] from being read when the filter leaves the list
            // empty.
            if (e.PropertyName == nameof(MainViewModel.Glyphs) && GlyphList.Items.Count > 0)
            {
                GlyphList.ScrollIntoView(GlyphList.Items[0]);
            }
        };

        Loaded += (_, _) => FocusSearch();

        // The badge in the toolbar reflects the background check.
        viewModel.Updates.Changed += RefreshUpdate;
        // One direct call paints the badge before any Changed event arrives. Subscribing before
        // Start means no state change is missed.
        RefreshUpdate();
        viewModel.Updates.Start();
        // Stops what the constructor started, once the window is gone.
        Closed += (_, _) => viewModel.Updates.Stop();
    }

    /// <summary>
    /// Turns the checker's State into label text, a brush resource key for the dot and a tooltip.
    /// SetResourceReference keeps the brushes tied to the resource keys, so a theme change
    /// recolours them. The discard arm covers every state not listed.
    /// </summary>
    private void RefreshUpdate()
    {
        var u = _viewModel.Updates;
        var running = $"v{UpdateCheck.Running}";
        var accent = "AccentFillColorDefaultBrush";
        var grey = "TextFillColorTertiaryBrush";
        var ok = "SystemFillColorSuccessBrush";
        // When CheckedAt is null the note is empty and the tooltip drops the time. A check at
        // 14:05 gives " Checked at 14:05.".
        var checkedNote = u.CheckedAt is { } t ? $" Checked at {t:HH:mm}." : string.Empty;

        var (text, dot, tip) = u.State switch
        {
            UpdateCheck.Status.Available => ($"Update available - v{u.Newest}", accent,
                $"Icon Alive v{u.Newest} is out; this is {running}. Click to open the download page. " +
                "Installing it keeps your settings, animations and product key."),
            UpdateCheck.Status.Latest => (running + " - up to date", ok,
                "This is the newest Icon Alive." + checkedNote + " Click to check again."),
            UpdateCheck.Status.Checking => (running + " - checking...", grey,
                "Asking iconalive.example whether there's a newer version."),
            UpdateCheck.Status.NotYet => (running, grey,
                "Icon Alive will look for a newer version in a moment. Click to check now."),
            UpdateCheck.Status.Unknown => (running, grey,
                $"Couldn't check for a newer version: {u.Problem}." + checkedNote + " Click to try again."),
            _ => (running, grey,
                "Checking for updates is off (the gear menu). Click to check once now."),
        };

        // Only the Available state gets semibold, accent-coloured text.
        var strong = u.State == UpdateCheck.Status.Available;
        UpdateText.Text = text;
        UpdateText.FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal;
        UpdateText.SetResourceReference(TextBlock.ForegroundProperty,
            strong ? "AccentTextFillColorPrimaryBrush" : "TextFillColorSecondaryBrush");
        UpdateDot.SetResourceReference(Shape.FillProperty, dot);
        UpdateButton.ToolTip = tip;
    }

    /// <summary>
    /// In every state except Available a click runs a check, marked as asked, and returns. Only
    /// Available opens the download page.
    /// </summary>
    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        var u = _viewModel.Updates;
        if (u.State != UpdateCheck.Status.Available)
        {
            await u.CheckAsync(asked: true);
            return;
        }

        try
        {
            // UseShellExecute hands the URL to the shell, which opens it with the registered
            // browser instead of trying to run it as a program.
            Process.Start(new ProcessStartInfo(u.PageUrl) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // If no browser can be started, the message box shows the URL so it can still be
            // reached.
            MessageBox.Show(this,
                "Couldn't open a browser (" + ex.Message + ").\n\nThe download page is " + u.PageUrl,
                "Icon Alive", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Unlock_Click(object sender, RoutedEventArgs e)
    {
        new UnlockWindow(this).ShowDialog();
    }

    private void AutoSendReports_Click(object sender, RoutedEventArgs e)
    {
        // SettingsButton_Click loads the same flag into this item each time the menu opens, so the
        // check mark and CrashReporter stay in step.
        CrashReporter.AutoSend = ((MenuItem)sender).IsChecked;
    }

    private async void SendLogs_Click(object sender, RoutedEventArgs e)
    {
        var (outcome, id) = await CrashReporter.SendLogsAsync();
        // Only the Sent and Failed outcomes show a message. Any other outcome returns silently.
        if (outcome == SendLogsOutcome.Sent)
        {
            MessageBox.Show(this, $"Thanks! Your logs were sent (report #{id}).", "Send logs to support",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else if (outcome == SendLogsOutcome.Failed)
        {
            if (MessageBox.Show(this,
                    "Your logs couldn't be sent right now. Open the folder they're in, so you can email them " +
                    "to support@iconalive.example?",
                    "Send logs to support", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // Reuses the folder handler, so a failure to open Explorer here is also only
                // logged.
                OpenLogFolder_Click(sender, e);
            }
        }
    }

    private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The quotes keep a log folder path with spaces as one argument to Explorer.
            Process.Start("explorer.exe", "\"" + AppLog.Folder + "\"");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            AppLog.Error("Couldn't open the log folder", ex);
        }
    }

    private void FocusSearch()
    {
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    private void GlyphList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The whole multi-selection is passed each time, not just the items added or removed.
        _viewModel.UpdateSelection(GlyphList.SelectedItems.Cast<Glyph>().ToList());
    }

    // Clicking a row closes whatever image is open in the preview.
    private void GlyphList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // ContainerFromElement walks up from the clicked element to its row. Clicks on the
        // scrollbar or on empty space find no ListBoxItem and leave the image open.
        if (ItemsControl.ContainerFromElement(GlyphList, e.OriginalSource as DependencyObject) is ListBoxItem)
        {
            _viewModel.CloseImage();
        }
    }

    // Space, the arrows, Home/End and PageUp/PageDown move through the list, so they close an open image as well.
    private void GlyphList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // In the Preview phase this runs before the list moves the selection.
        if (e.Key is Key.Space or Key.PageUp or Key.PageDown or Key.End or Key.Home or Key.Left or Key.Up or Key.Right or Key.Down)
        {
            _viewModel.CloseImage();
        }
    }

    // The Animate tab runs its own preview - start it on the way in and stop it on the way out, so rendering isn't
    // paid for while Convert has the screen. Only a change made in the tab control itself counts.
    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors nested inside the tabs. Without this check a
        // selection change in an inner list would toggle the animation preview.
        if (!ReferenceEquals(e.OriginalSource, Tabs))
        {
            return;
        }

        _viewModel.Animation.IsVisible = ReferenceEquals(Tabs.SelectedItem, AnimateTab);
    }

    // Dropping a file anywhere on the window opens it - an .iconanim project opens on the Animate tab, an image
    // becomes a frame on the Animate tab or a preview over the Convert tab.
    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Any file drop shows the copy cursor. All other data is refused.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        // The pattern rejects null, non-string-array data and empty arrays. Only the first dropped
        // file is used.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } files)
        {
            return;
        }

        var path = files[0];
        if (string.Equals(System.IO.Path.GetExtension(path), ".iconanim", StringComparison.OrdinalIgnoreCase))
        {
            // Changing the tab first raises Tabs_SelectionChanged, which turns the animation
            // preview on before the project opens.
            Tabs.SelectedItem = AnimateTab;
            _viewModel.Animation.OpenDroppedFile(path);
            return;
        }

        // Any other extension is routed by the current tab, and no file type is checked here.
        if (Tabs.SelectedItem == AnimateTab)
        {
            _viewModel.Animation.AddImageFile(path);
        }
        else
        {
            _viewModel.LoadImage(path);
        }
    }

    private void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.SearchText = string.Empty;
        SearchBox.Focus();
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's context menu is opened underneath it, right-aligned to it.
        var button = (Button)sender;
        var menu = button.ContextMenu!;
        // A null AutoSend is shown unchecked.
        AutoSendReportsItem.IsChecked = CrashReporter.AutoSend ?? false;
        menu.PlacementTarget = button;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
        // The menu is laid out after opening so ActualWidth is measured. A 40-wide button and a
        // 200-wide menu give an offset of -160, which lines up their right edges.
        menu.UpdateLayout();
        menu.HorizontalOffset = button.ActualWidth - menu.ActualWidth;
        menu.VerticalOffset = button.ActualHeight;
    }

    // Pressing Escape in the search box clears it, same as clicking the X.
    // Pressing Down from the box moves onto the current icon's row.
    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape on an empty box stays unhandled and passes on.
            if (SearchBox.Text.Length > 0)
            {
                _viewModel.SearchText = string.Empty;
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Down)
        {
            if (GlyphList.Items.Count > 0)
            {
                // With no selection, SelectedIndex is -1, so the first row is used.
                var index = Math.Max(GlyphList.SelectedIndex, 0);
                GlyphList.ScrollIntoView(GlyphList.Items[index]);
                GlyphList.UpdateLayout(); // realize the container before we hand it keyboard focus
                (GlyphList.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem)?.Focus();
                e.Handled = true;
            }
        }
    }

    private void RestoreWindowSize()
    {
        var work = SystemParameters.WorkArea;
        // Only size is restored, not position. A saved width of 5000 on a 1920-wide work area
        // becomes 1920.
        Width = Math.Clamp(_settings.WindowWidth, MinWidth, work.Width);
        Height = Math.Clamp(_settings.WindowHeight, MinHeight, work.Height);
        if (_settings.WindowMaximized)
        {
            WindowState = WindowState.Maximized;
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        // Cancel any export that is still running.
        _viewModel.CancelExportCommand.Execute(null);
        // Saving happens after the export is cancelled and after base.OnClosing has raised
        // Closing.
        SaveState();
        AppLog.Info("Closing");
    }

    public void SaveState()
    {
        // View model state goes into the settings first, then window fields, and a single Save
        // writes all of it.
        _viewModel.SaveTo(_settings);
        _settings.WindowMaximized = WindowState == WindowState.Maximized;
        // RestoreBounds holds the normal-state size, so a maximized window saves its un-maximized
        // size. When RestoreBounds is empty the current size is used.
        _settings.WindowWidth = RestoreBounds.IsEmpty ? ActualWidth : RestoreBounds.Width;
        _settings.WindowHeight = RestoreBounds.IsEmpty ? ActualHeight : RestoreBounds.Height;
        _settings.Save();
    }
}
