/*
 * The program's start and end. OnStartup loads the settings, makes the service client, the
 * Windows listener and the session, shows the overlay, registers the global shortcuts and the
 * voice-clip shortcuts, and refreshes the plan. OnExit stops listening, giving the stop a few
 * seconds to hand its speech tickets back, and stops routing clips. The shared helpers keep one
 * settings window, open links in the browser and append to the log.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Melrivan.Core;

namespace Melrivan;

/// <summary>The application: makes the real parts, joins them and sets them going.</summary>
public partial class App : Application
{
    /// <summary>Where the settings, clips, models and log are kept, as DpapiSecretStore keeps its secrets.</summary>
    public static string DataFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melrivan");

    /// <summary>The user's settings; null only before OnStartup.</summary>
    public static Settings? Settings { get; private set; }

    /// <summary>The conversation; null only before OnStartup.</summary>
    public static InterviewSession? Session { get; private set; }

    /// <summary>The one settings window while it is open.</summary>
    static SettingsWindow? _settingsWindow;

    static readonly object LogLock = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var settings = Settings = Settings.Load(Path.Combine(DataFolder, "settings.json"));
        // The service's address is a setting, so a run can point it at a server on this machine.
        var server = Environment.GetEnvironmentVariable("MELRIVAN_SERVER") is { Length: > 0 } s ? s : "https://api.product.example/";
        var api = new MelrivanApi(server, new DpapiSecretStore());
        var session = Session = new InterviewSession(settings, api, new WindowsListener(api, settings),
            a => Current.Dispatcher.BeginInvoke(a));

        var overlay = new OverlayWindow();
        overlay.Show();
        // Hiding keeps the window's handle, so the shortcuts registered on it keep working.
        var taken = Native.RegisterShortcuts(overlay, answerNow: overlay.AnswerNow, startStop: session.Toggle,
            showHide: () => { if (overlay.IsVisible) overlay.Hide(); else { overlay.Show(); overlay.Activate(); } },
            answerToo: overlay.AnswerNow);
        foreach (var name in taken) Log($"Shortcut {name} is used by another app.");
        ClipAudio.Shared.RefreshShortcuts();
        _ = session.RefreshPlanAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (Session is { IsOn: true } session)
        {
            // The dispatcher keeps turning while the listener stops, since the stop finishes on
            // this thread; a stop that hangs is given up after three seconds.
            var frame = new DispatcherFrame();
            Task.WhenAny(session.StopAsync(), Task.Delay(3000)).ContinueWith(_ => frame.Continue = false);
            Dispatcher.PushFrame(frame);
        }
        ClipAudio.Shared.StopRouter();
        base.OnExit(e);
    }

    /// <summary>Opens the settings window at a page, or brings the open one to that page.</summary>
    public static void ShowSettings(string page)
    {
        if (_settingsWindow is { } open)
        {
            open.ShowPage(page);
            open.Activate();
            return;
        }
        var window = _settingsWindow = new SettingsWindow(page);
        window.Closed += (_, _) => _settingsWindow = null;
        window.Show();
    }

    /// <summary>Opens a link in the default browser; a failure is only logged.</summary>
    public static void OpenLink(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { Log("Couldn't open " + url + ": " + e.Message); }
    }

    /// <summary>Appends a timestamped line to melrivan.log in the data folder; never throws.</summary>
    public static void Log(string message)
    {
        try
        {
            lock (LogLock)
            {
                Directory.CreateDirectory(DataFolder);
                File.AppendAllText(Path.Combine(DataFolder, "melrivan.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch (Exception) { }
    }
}
