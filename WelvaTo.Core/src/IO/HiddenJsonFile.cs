namespace WelvaTo.Core.IO;

/// <summary>
/// v3.78.68 - Hidden-attribute handling for JSON data files (licenses.json,
/// trial.json, state.json, activation.json).
/// </summary>
public static class HiddenJsonFile
{
    /// <summary>
    /// Write file content. If the target file is hidden, clear the hidden attribute first,
    /// write the file, then set the hidden attribute.
    /// Best-effort: failures to toggle the attribute are tolerated and never abort writes.
    /// File creation goes through File.WriteAllText (no temp files).
    /// </summary>
    public static void Write(string path, string content)
    {
        // Clear hidden attribute if present (ignore failures)
        try
        {
            // Windows refuses to overwrite a hidden file through File.WriteAllText with
            // UnauthorizedAccessException, so the attribute has to be cleared first.
            if (File.Exists(path))
            {
                var attrs = File.GetAttributes(path);
                if ((attrs & FileAttributes.Hidden) == FileAttributes.Hidden)
                    File.SetAttributes(path, attrs & ~FileAttributes.Hidden);
            }
        }
        catch { /* tolerate */ }

        // Write content
        File.WriteAllText(path, content);

        // Set hidden attribute now (ignore failures)
        try
        {
            // The attribute is read again because WriteAllText may have created a new file whose
            // attributes differ from the old ones.
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
        }
        catch { /* tolerate */ }
    }
}
