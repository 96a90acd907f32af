/*
 * Maps a saved colour code to named brushes in the application's resources, with one set for the
 * main window and one for the settings window, each in a dark or light variant. Apply must run
 * first, because it sets IsDark, which FrostedTint follows. It also returns the brush for the
 * window's own background.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Melrivan.Core;

namespace Melrivan;

/// <summary>
/// Applies the user's chosen window colour. The off-white swatches fill the
/// window with an opaque brush the way an ordinary app does; the frosted
/// option leaves the window transparent and instead gives the panels a
/// translucent tint so the desktop shows through them.
/// </summary>
static class Theme
{
    /// <summary>A frozen solid brush for the given hex colour.</summary>
    static Brush Brush(string hex)
    {
        // ConvertFromString accepts both #RRGGBB and #AARRGGBB, and it throws on a string it
        // cannot parse.
        var b = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        // Freezing makes the brush read-only, so one instance can be shared by every element and
        // thread that looks it up.
        b.Freeze();
        return b;
    }
    /// <summary>Whether the chosen colour is shown in dark mode.</summary>
    public static bool IsDark { get; private set; }

    /// <summary>Windows' own light/dark setting, read from the registry.</summary>
    public static bool WindowsIsDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // The value counts as dark only when it exists, is a DWORD and equals 0. A missing
            // key, a missing value or any other type reads as light.
            return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        catch
        {
            // Any failure reading the registry falls back to light rather than stopping the theme
            // from applying.
            return false;
        }
    }

    /// <summary>
    /// Applies the colour, and returns the brush the window's own background
    /// border should paint. Null clears it, which is what the frosted choice
    /// needs: once the window is see-through the border must be too, or it
    /// would paint a solid rim straight across the glass.
    /// </summary>
    public static Brush? Apply(string colour, bool frostedAvailable)
    {
        // An unknown or empty code falls back to the first listed colour, so Apply always has an
        // option to work with.
        var option = WindowColors.All.FirstOrDefault(c => c.Code == colour)
                     ?? WindowColors.All[0];
        var frosted = option.Code == "frosted";
        // An option with no fixed Dark value follows the Windows setting at the moment Apply runs.
        IsDark = option.Dark ?? WindowsIsDark();

        // Each key is overwritten in the application-wide dictionary, so any lookup of these names
        // made after this call gets the new brush.
        var r = Application.Current.Resources;
        // Both branches write the same fifteen keys. A key added to only one branch would keep its
        // old brush after switching modes.
        if (IsDark)
        {
            r["WInk"] = Brush("#F2F2F7");
            r["WMuted"] = Brush("#A1A1AA");
            r["WFaint"] = Brush("#71717A");
            r["WLine"] = Brush("#1FFFFFFF");
            r["WChip"] = Brush("#1AFFFFFF");
            r["WChip6"] = Brush("#14FFFFFF");
            r["WBordered"] = Brush("#24FFFFFF");
            r["WHover"] = Brush("#14FFFFFF");
            r["WSkyText"] = Brush("#5CB8FF");
            r["WGreenText"] = Brush("#4ADE80");
            r["WGreenText2"] = Brush("#C04ADE80");
            r["WOrangeText"] = Brush("#FDBA74");
            r["WRedText"] = Brush("#FF8A80");
            r["WCode"] = Brush("#14FFFFFF");
            r["WPanel"] = Brush("#26282E");   // a raised card
        }
        else
        {
            r["WInk"] = Brush("#1D1D1F");
            r["WMuted"] = Brush("#6E6E73");
            r["WFaint"] = Brush("#8E8E93");
            r["WLine"] = Brush("#14000000");
            r["WChip"] = Brush("#12000000");
            r["WChip6"] = Brush("#0F000000");
            r["WBordered"] = Brush("#1A000000");
            r["WHover"] = Brush("#0F000000");
            r["WSkyText"] = Brush("#005AAA");
            r["WGreenText"] = Brush("#11692F");
            r["WGreenText2"] = Brush("#C011692F");
            r["WOrangeText"] = Brush("#9A4508");
            r["WRedText"] = Brush("#B42318");
            r["WCode"] = Brush("#0D000000");
            r["WPanel"] = Brush("#FFFFFF");   // a raised card
        }

        // The opaque fill of the prep popup and the off toggles follows the mode, so WInk stays legible on it.
        r["Chip"] = Brush(IsDark ? "#2C2C2E" : "#F2F2F7");

        // The same, for the settings window: its own tokens.
        SetSettingsBrushes(r, option.Code, IsDark);

        // Frosted returns null only when the caller says the effect is available. Otherwise it
        // gets an opaque colour matching the mode, so the window is never left see-through without
        // the effect behind it.
        if (frosted && frostedAvailable) return null;
        if (frosted) return Brush(IsDark ? "#1E2026" : "#FDFDFD");
        return Brush(option.Swatch);
    }

    /// <summary>Re-points the settings window's tokens for the current mode.</summary>
    static void SetSettingsBrushes(ResourceDictionary r, string code, bool dark)
    {
        if (dark)
        {
            // The midnight variant exists only in dark mode. In light mode the code is checked
            // only for "sky".
            var midnight = code == "midnight";   // the surfaces sit on navy under it
            r["SInk"] = Brush("#F2F2F7");
            r["SMuted"] = Brush("#A1A1AA");
            r["SFaint"] = Brush("#71717A");
            r["SPaper"] = Brush(midnight ? "#0F1A2E" : "#1E2026");   // window background
            r["SCard"] = Brush(midnight ? "#18263F" : "#2A2D34");   // raised panel
            r["SField"] = Brush(midnight ? "#0F1A2E" : "#1E2026");   // inputs
            r["SPopup"] = Brush(midnight ? "#18263F" : "#2A2D34");   // dropdowns
            r["SFill"] = Brush("#24FFFFFF");                            // toggle off, sheets
            r["SFillHover"] = Brush("#33FFFFFF");
            r["SLine"] = Brush("#1FFFFFFF");
            r["STrack"] = Brush("#40FFFFFF");                           // slider track
            r["SSegBack"] = Brush(midnight ? "#18263F" : "#2A2D34");   // segmented control
            r["SSegOn"] = Brush(midnight ? "#2C3D5C" : "#464A53");
            r["SSegHover"] = Brush("#14FFFFFF");
            r["SBorder"] = Brush("#4DFFFFFF");                          // keycaps
            r["SSkyText"] = Brush("#5CB8FF");
            return;
        }
        // Reached only in light mode, because the dark branch returns early. Here "sky" swaps the
        // paper, card and segment backgrounds for the blue-tinted values.
        var sky = code == "sky";
        r["SInk"] = Brush("#1D1D1F");
        r["SMuted"] = Brush("#6E6E73");
        r["SFaint"] = Brush("#8E8E93");
        r["SPaper"] = Brush(sky ? "#F4F9FF" : "#FFFFFF");
        r["SCard"] = Brush(sky ? "#E6F1FC" : "#F5F5F7");
        r["SField"] = Brush("#FFFFFF");
        r["SPopup"] = Brush("#FFFFFF");
        r["SFill"] = Brush("#14000000");
        r["SFillHover"] = Brush("#1F000000");
        r["SLine"] = Brush("#12000000");
        r["STrack"] = Brush("#29000000");
        r["SSegBack"] = Brush(sky ? "#E6F1FC" : "#F2F2F4");
        r["SSegOn"] = Brush("#FFFFFF");
        r["SSegHover"] = Brush("#0D000000");
        r["SBorder"] = Brush("#33000000");
        r["SSkyText"] = Brush("#005AAA");
    }

    /// <summary>
    /// The film behind the frosted window. Semi-transparent rather than
    /// opaque, so what is behind the window still shows through.
    /// </summary>
    public static Brush FrostedTint => Brush(IsDark ? "#B81E2026" : "#B8FFFFFF");
}
