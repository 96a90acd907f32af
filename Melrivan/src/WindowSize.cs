/*
 * Sets a window's starting size from a saved value and writes the size back through a
 * caller-supplied callback once a resize has paused for half a second. A pending save is flushed
 * when the window closes, and sizes are recorded only while the window is in its normal state.
 */
using System;
using System.Windows;

namespace Melrivan;

/// <summary>
/// Restores a window's saved size before it first draws, and saves the size
/// again after the user resizes it.
/// </summary>
static class WindowSize
{
    /// <summary>
    /// Applies the size recorded for this window and keeps the next launch in
    /// step with what you last did to it. The saved size is clamped to the
    /// window's minimum and the screen's work area. It is saved once, shortly
    /// after a resize settles, rather than on every pixel of it.
    /// </summary>
    public static void Remember(Window window, Func<(double W, double H)> load,
                                Action<double, double> save)
    {
        // A width or height of zero or less means nothing was saved, so that dimension keeps the
        // window's own default.
        var (w, h) = load();
        var work = SystemParameters.WorkArea;
        // The upper bound is raised to at least the minimum so Math.Clamp never gets a max below
        // its min. With MinWidth 400, a saved 3000 on a 1920-wide work area gives 1920. If the
        // work area were only 300 wide, the result would be 400.
        if (w > 0) window.Width = Math.Clamp(w, window.MinWidth,
                                             Math.Max(window.MinWidth, work.Width));
        if (h > 0) window.Height = Math.Clamp(h, window.MinHeight,
                                              Math.Max(window.MinHeight, work.Height));

        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500),
        };
        timer.Tick += (_, _) =>
        {
            // Stopping first makes each tick a one-shot save.
            timer.Stop();
            // Maximized and minimized sizes are never stored, so the next launch restores the last
            // normal size.
            if (window.WindowState == WindowState.Normal)
                save(Math.Round(window.ActualWidth), Math.Round(window.ActualHeight));
        };

        // Resizes are only tracked once the window has loaded; each one
        // restarts the timer so the size is saved after it settles.
        window.Loaded += (_, _) =>
        {
            // Subscribing only after Loaded keeps the initial layout and the restored size from
            // counting as a user resize.
            window.SizeChanged += (_, _) =>
            {
                timer.Stop();
                timer.Start();
            };
        };
        window.Closed += (_, _) =>
        {
            // An enabled timer means a resize happened less than 500 ms before closing, so that
            // last size is saved now instead of being lost.
            if (timer.IsEnabled)
            {
                timer.Stop();
                if (window.WindowState == WindowState.Normal)
                    save(Math.Round(window.ActualWidth), Math.Round(window.ActualHeight));
            }
        };
    }
}
