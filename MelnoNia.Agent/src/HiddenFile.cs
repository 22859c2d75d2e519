/*
 * Writes text to a file and marks it hidden afterwards. An existing hidden file first loses its
 * Hidden flag, since File.WriteAllText cannot overwrite a hidden file; if the flag cannot be
 * cleared, the file is deleted instead. Failures are logged to stderr and never thrown.
 */
namespace MelnoNia.Agent;

internal static class HiddenFile
{
    internal static void Write(string path, string content)
    {
        try
        {
            if (File.Exists(path))
            {
                var attrsCleared = false;
                try
                {
                    var attrs = File.GetAttributes(path);
                    if (attrs.HasFlag(FileAttributes.Hidden))
                        File.SetAttributes(path, attrs & ~FileAttributes.Hidden);
                    attrsCleared = true;
                }
                catch { }
                if (!attrsCleared) { try { File.Delete(path); } catch { } }
            }
            File.WriteAllText(path, content);
            try { File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden); } catch { }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[Agent] HiddenFile.Write fehlgeschlagen: {ex.GetType().Name}: {ex.Message} | {path}");
        }
    }
}
