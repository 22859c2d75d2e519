/*
 * Holds fixed names for an Adobe update scheduled task, two updater services, and a registry
 * marker key and value.
 */
namespace MelnoNia.Agent;

internal static class AdobeSealing
{
    internal const string UpdateTask       = "Adobe Acrobat Update Task";
    internal const string MarkerKey        = @"SOFTWARE\GarsaRen\MelnoNia";
    internal const string MarkerValue      = "AdobeSealRestore";
    internal static readonly string[] UpdaterServices = ["AdobeARMservice", "AdobeUpdateService"];
}
