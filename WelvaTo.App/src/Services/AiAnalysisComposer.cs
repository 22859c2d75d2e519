using WelvaTo.Core;
using WelvaTo.Core.AI;
using WelvaTo.Core.Compare;
using WelvaTo.Core.Help;
using Serilog;
using System.Windows.Threading;

namespace WelvaTo.App.Services
{
    /// <summary>
    /// Shared app-side composition of the on-demand AI analysis output, so every host renders the
    /// analysis through the same pipeline - the model's text, the community trend, a <b>Sources</b>
    /// section and the shared legend/disclaimer.
    /// </summary>
    public static class AiAnalysisComposer
    {
        /// <summary>
        /// Empty for any other provider. StartStatusTicker then leaves out the hint and its
        /// separator.
        /// </summary>
        public static string DurationHint(AIProviderType type) => type switch
        {
            AIProviderType.Anthropic => L.Get("Analysis_AI_DurationHintAnthropic"),
            AIProviderType.OpenAI    => L.Get("Analysis_AI_DurationHintOpenAI"),
            _                        => ""
        };

        /// <summary>
        /// Status text while the analysis runs: <c>"&lt;base&gt; - &lt;hint&gt; - Ns"</c>, ticking once a
        /// second, so the wait does not look like a freeze. The timer runs on the UI (Dispatcher) thread:
        /// the host must dispose this BEFORE writing its final result/timeout/error status - otherwise
        /// the next tick stomps it.
        /// </summary>
        public static IDisposable StartStatusTicker(Action<string> setStatus, string baseText, AIProviderType type)
        {
            var hint = DurationHint(type);
            var prefix = hint.Length > 0 ? baseText + " - " + hint : baseText;
            var start = DateTime.UtcNow;
            setStatus(prefix);
            // A DispatcherTimer ticks on the dispatcher of the thread that creates it, so this
            // must be called on the UI thread.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Elapsed time is taken from a UTC start, so local clock shifts don't skew it.
            // Example: "Analysing - hint - 12 s".
            timer.Tick += (_, _) => setStatus(prefix + " - " + (int)(DateTime.UtcNow - start).TotalSeconds + " s");
            timer.Start();
            return new TickerHandle(timer);
        }

        private sealed class TickerHandle : IDisposable
        {
            private readonly DispatcherTimer _t;
            public TickerHandle(DispatcherTimer t) => _t = t;
            /// <summary>
            /// Only stops the timer, so later ticks stop updating the status. The setStatus
            /// delegate is not released.
            /// </summary>
            public void Dispose() => _t.Stop();
        }

        /// <summary>
        /// An empty domain allowlist defaults to the established vendor sources for the inventory.
        /// </summary>
        public static void PrepareProvider(AppSettings settings, DiskInventory inv)
        {
            // A non-empty user list is kept. A null or empty list is replaced in the settings
            // object itself.
            if (settings.AI.WebSearchAllowedDomains is { Count: > 0 }) return;
            settings.AI.WebSearchAllowedDomains = VendorSourceCatalog.DomainsFor(inv);
        }

        /// <summary>
        /// Assembles the displayed text: the model's markdown, then the community trend when web search
        /// is on, then the <b>Sources</b> section, then the shared legend and disclaimer.
        /// </summary>
        public static async Task<string> ComposeAsync(
            AppSettings settings, IAIProvider provider, AIResponse response, DiskInventory inv,
            Action<string>? status = null, CancellationToken ct = default)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(response.Content);
            if (response.Truncated)
            {
                sb.AppendLine();
                sb.AppendLine("_" + L.Get("Analysis_Truncated") + "_");
            }

            // Community trends - a separate pre-step, appended when it yields evidence.
            if (settings.AI.EnableWebSearch && provider.SupportsWebSearch)
            {
                try
                {
                    status?.Invoke(L.Get("Analysis_CommunityTrendRunning"));
                    var trendSvc = new CommunityTrendService(settings, settings.Language,
                        CommunityTrendService.CreateSymptomProvider(settings), null);
                    var trend = await trendSvc.GetTrendAsync(inv, ct);
                    // Unavailable still appends its markdown; only NoHits appends nothing.
                    if (trend.Status != CommunityTrendStatus.NoHits)
                    {
                        sb.AppendLine();
                        sb.AppendLine(trend.Markdown);
                    }
                    // An outage is not "no evidence": the unusable state is user-visible.
                    if (trend.Status == CommunityTrendStatus.Unavailable)
                        NotificationCenter.Add(HelpTopic.CommunityFeedUnreachable, NotificationSeverity.Action, "community.citrix.com");
                }
                catch (Exception ex)
                {
                    // A trend failure never loses the model's answer. Cancellation also ends up
                    // here, and composing continues.
                    Log.Warning(ex, "Community trend failed - analysis kept");
                }
            }

            if (response.Citations?.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("## 7. " + L.Get("Analysis_SourcesHeading"));
                sb.AppendLine("_" + string.Format(L.Get("Analysis_SourcesSubtitle"), response.WebSearchesUsed) + "_");
                sb.AppendLine();
                // At most 15 citations are listed, however many the response holds.
                foreach (var c in response.Citations.Take(15)) sb.AppendLine("- " + FormatCitation(c));
            }
            else if (response.WebSearchesUsed > 0)
            {
                sb.AppendLine();
                sb.AppendLine("_" + string.Format(L.Get("Analysis_SourcesSubtitle"), response.WebSearchesUsed) + "_");
            }

            // The web-disabled hint appears only when the provider could have searched.
            if (!settings.AI.EnableWebSearch && provider.SupportsWebSearch)
            {
                sb.AppendLine();
                sb.AppendLine(L.Get("Compare_AI_Note"));
                sb.AppendLine(L.Get("Compare_AI_WebDisabledHint"));
            }

            sb.AppendLine();
            sb.AppendLine("## " + L.Get("Analysis_FooterHeading"));
            sb.AppendLine("**" + L.Get("Analysis_FooterNoteTitle") + "**");
            sb.AppendLine();
            sb.AppendLine(L.Get("Analysis_FooterLegend"));
            sb.AppendLine();
            sb.AppendLine("**" + L.Get("Analysis_FooterDisclaimerTitle") + "**");
            sb.AppendLine();
            sb.AppendLine(L.Get("Analysis_FooterDisclaimer"));
            return sb.ToString();
        }

        /// <summary>
        /// <c>"title - url"</c> -> <c>[title](url)</c> so the Source column is a clickable link in the
        /// rendered panel; citations without a URL stay as-is.
        /// </summary>
        public static string FormatCitation(string citation)
        {
            // The last " - http" is used, so a title that itself contains " - " stays whole. sep >
            // 0 requires text before it.
            var sep = citation.LastIndexOf(" - http", StringComparison.OrdinalIgnoreCase);
            var title = sep > 0 ? citation[..sep].Trim() : "";
            var url = sep > 0 ? citation[(sep + 3)..].Trim() : citation.Trim();
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return citation;
            if (title.Length == 0)
            {
                title = url.Replace("https://", "").Replace("http://", "");
                // Cut to 77 characters plus "...", so the link text is at most 80 characters.
                if (title.Length > 80) title = title[..77] + "...";
            }
            // ']' in the title is replaced so it cannot close the link text early.
            return "[" + title.Replace("]", ")") + "](" + url + ")";
        }
    }
}
