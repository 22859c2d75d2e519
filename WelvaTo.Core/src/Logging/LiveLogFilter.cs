namespace WelvaTo.Core.Logging;

/// <summary>
/// Live log filter logic (moved from MainForm for testability - v3.28.31).
/// v3.28.36: correct handling for continuation lines.
/// v3.28.37: extraction logic for "Read job log" (see ExtractJobLog).
/// </summary>
public static class LiveLogFilter
{
    /// <summary>
    /// Determines whether a log line should be displayed with the given filter.
    /// No filter active (null) -> every line passes.
    /// Line has filter tag -> pass. Line has other known target tag -> no pass.
    /// Untagged lines (header, rolled-forward continuation lines) always pass.
    /// </summary>
    public static bool LinePassesFilter(string line, string? activeFilter, IReadOnlyCollection<string> allKnownTargets)
    {
        if (activeFilter is null) return true;
        // The known tags are rebuilt on every call, so the cost grows with the number of targets
        // for each line.
        return Passes(line, "[" + activeFilter + "]", BuildTags(allKnownTargets));
    }

    /// <summary>
    /// Extracts the job log for the "Read job log" button.
    /// Filter "[Target]" alone is not enough: continuation lines ("  ..." - details, STDOUT,
    /// STDERR excerpt, retry messages) carry no tag.
    /// A line is taken if it contains the vDisk name OR the target, or if it is a
    /// continuation line ("  " prefix). Keeps order.
    /// </summary>
    public static string ExtractJobLog(IReadOnlyList<string> allLines, string diskName, string target)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var l in allLines)
        {
            // Plain substring matching, so a disk name that appears inside another target's line
            // also pulls that line in. Any line starting with two spaces is kept, even if it
            // belongs to another job. An empty diskName or target matches every line.
            if (l.Contains(diskName) || l.Contains(target) || l.StartsWith("  ", StringComparison.Ordinal))
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(l);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// v3.71.43: select the tail lines for the richtext render of a job log.
    /// logText null, empty or whitespace -> empty list. Empty lines are skipped.
    /// totalLines = count BEFORE the tail cut (label display "x / n").
    /// maxRows&lt;=0 -> empty list despite totalLines &gt; 0 (no render).
    /// No limit for short texts.
    /// </summary>
    public static List<string> SelectRenderTail(string? logText, int maxRows, out int totalLines)
    {
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(logText))
            foreach (var l in logText.Replace("\r\n", "\n").Split('\n'))
                if (l.Length > 0) lines.Add(l);
        // The count is taken before the tail cut. For example, 500 lines with maxRows 200 returns
        // the last 200 with totalLines = 500.
        totalLines = lines.Count;
        if (maxRows <= 0) return new List<string>();
        return lines.Count <= maxRows ? lines : lines.GetRange(lines.Count - maxRows, maxRows);
    }

    private static bool Passes(string line, string filterTag, string[] knownTags)
    {
        // The own tag is checked first, so a line carrying both its own tag and another target's
        // tag is kept.
        if (line.Contains(filterTag)) return true; // ours (also rolled-forward continuation lines)
        foreach (var tag in knownTags)
            if (line.Contains(tag)) return false;  // owned by another target
        return true;                               // untagged: header, orphan
    }

    /// <summary>
    /// v3.71.45: tail-only selection for the live log view - applies the filter rules
    /// of LinePassesFilter but walks allLines from the end and stops as soon as
    /// maxRows are collected, instead of filtering all lines first.
    /// Result: the last &lt;=maxRows passing lines in ascending index order.
    /// maxRows&lt;=0 -> empty.
    /// </summary>
    public static List<string> SelectVisibleTail(IReadOnlyList<string> allLines,
        string? activeFilter, IReadOnlyCollection<string> allKnownTargets, int maxRows)
    {
        if (maxRows <= 0) return new List<string>();
        var filterTag = activeFilter is null ? null : "[" + activeFilter + "]";
        // With no filter, no tags are built, and every line passes below.
        var knownTags = filterTag is null ? Array.Empty<string>() : BuildTags(allKnownTargets);
        var pickedDesc = new List<string>(Math.Min(maxRows, allLines.Count));
        // The loop stops as soon as maxRows lines are collected, so only the newest part of a
        // large buffer is scanned.
        for (var i = allLines.Count - 1; i >= 0 && pickedDesc.Count < maxRows; i--)
        {
            var l = allLines[i];
            if (filterTag is null || Passes(l, filterTag, knownTags)) pickedDesc.Add(l);
        }
        // Lines were gathered newest-first; reversing restores ascending order.
        pickedDesc.Reverse();
        return pickedDesc;
    }

    private static string[] BuildTags(IReadOnlyCollection<string> targets)
    {
        var tags = new string[targets.Count];
        var i = 0;
        foreach (var t in targets) tags[i++] = "[" + t + "]";
        return tags;
    }
}
