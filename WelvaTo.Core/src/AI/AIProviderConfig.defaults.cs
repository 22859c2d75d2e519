/*
 * Raises stored limits that still hold old default values to the current defaults.
 */
namespace WelvaTo.Core.AI;

// Legacy-Defaults auf die aktuellen Standardwerte hochziehen.
public partial class AIProviderConfig
{
    public const int DefaultMaxTokens = 4000;
    public const int DefaultWebSearchMaxUses = 14;

    public const int LegacyMaxTokens = 1024;
    public const int LegacyWebSearchMaxUses = 5;

    public bool MigrateLegacyDefaults()
    {
        bool migrated = false;

        // Old values 1024 and 3000 both become 4000; any other value is kept.
        if (MaxTokens == LegacyMaxTokens || MaxTokens == 3000)
        {
            MaxTokens = DefaultMaxTokens;
            migrated = true;
        }

        // Old values 5 and 10 become 14; returns true when either limit changed.
        if (WebSearchMaxUses == LegacyWebSearchMaxUses || WebSearchMaxUses == 10)
        {
            WebSearchMaxUses = DefaultWebSearchMaxUses;
            migrated = true;
        }

        return migrated;
    }
}
