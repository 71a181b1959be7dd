using System;
using System.Diagnostics;
using System.Windows;
using BravoTra.Diagnostics;
using FontIcon2Image.Licensing;
using FontIcon2Image.Services;
using FontIcon2Image.ViewModels;
using System.Windows.Threading;

namespace FontIcon2Image;

public partial class App : Application
{
    public App()
    {
        AppLog.Init(AppPaths.DataFolder);
        CrashReporter.Start("iconalive", "Icon Alive", "wpf");
        CrashReporter.Ask = CrashDialog.Show;
        // Settings live in the main window, so a crash saves them before asking the
        // person what to do with the report.
        CrashReporter.BeforeClose = () => (MainWindow as MainWindow)?.SaveState();
        // Without a debugger the handler catches UI exceptions to report them; with a debugger
        // attached, exceptions reach it unhandled instead.
        if (!Debugger.IsAttached)
            DispatcherUnhandledException += (_, e) =>
            {
                e.Handled = true; // Showing a dialog is better than a silent crash.
                CrashReporter.Fatal(e.Exception, "UI");
                Shutdown(1);
            };
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        LicenceState.Start(e.Args);
        AppLog.Info(LicenceState.IsLicensed ? "Licensed" : "Free version (exports are watermarked)");
        LicenceState.CheckInAsync();
        var settings = AppSettings.Load();
        var main = new MainWindow(new MainViewModel(settings), settings);
        // Set before Show so that CrashReporter.BeforeClose can find this window and save its
        // state.
        MainWindow = main;
        main.Show();
        // Awaited only after Show, so the window appears without waiting for pending reports to be
        // sent.
        await CrashReporter.SendPendingAsync();
        if (CrashReporter.TestCrashRequested)
            Dispatcher.BeginInvoke((Action)CrashReporter.ThrowTestCrash);
    }
}
