/*
 * Returns this assembly's version string, or "0.0.0" if it has none.
 */
using System.Reflection;

namespace MelnoNia.Imager.Diagnostics;

internal static class ThisAssembly
{
    public static string Version
        => typeof(ThisAssembly).Assembly.GetName().Version?.ToString() ?? "0.0.0";
}
