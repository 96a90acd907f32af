/*
 * The program's own version, read from the assembly, for the update check.
 */
using System.Reflection;

namespace Melrivan;

/// <summary>Facts about this build of the program.</summary>
static class AppInfo
{
    /// <summary>The version as three dotted numbers, e.g. "1.0.0".</summary>
    public static string Version { get; } =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
}
