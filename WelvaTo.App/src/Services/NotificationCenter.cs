using WelvaTo.Core;
using WelvaTo.Core.Help;

namespace WelvaTo.App.Services
{
    /// <summary>
    /// One item in the in-app notification log - a help prompt, an update notice, or vendor news.
    /// </summary>
    public sealed class NotificationItem
    {
        public DateTime Time { get; init; } = DateTime.Now;
        public NotificationKind Kind { get; init; }
        public HelpTopic Topic { get; init; }
        public string Context { get; init; } = "";
        public string Title { get; init; } = "";
        public string Body { get; init; } = "";
        public string Url { get; init; } = "";
        public NotificationSeverity Severity { get; init; }
        /// <summary>Latest version, for <see cref="NotificationKind.UpdateNotice"/> dedup.</summary>
        public string Version { get; init; } = "";
        /// <summary>Feed item id, for <see cref="NotificationKind.NewsNotice"/> dedup.</summary>
        public string NewsId { get; init; } = "";
        /// <summary>Read flag - set when an entry is opened.</summary>
        public bool Read { get; set; }
    }

    /// <summary>
    /// The in-app notification log. Notifications queue here instead of popping up, and a bound
    /// bell shows them. Help topics whose hint was dismissed persistently are not queued.
    /// </summary>
    public static class NotificationCenter
    {
        private static readonly List<NotificationItem> _items = new();
        private static readonly object _lock = new();

        /// <summary>Every Add / remove / clear / read mutation raises this so a bound bell repaints
        /// the moment something arrives. Fired AFTER the lock is released; listeners marshal to the
        /// UI thread.</summary>
        public static event Action? Changed;
        /// <summary>Newest first.</summary>
        public static IReadOnlyList<NotificationItem> Items
        {
            // Returns a snapshot copy, so callers can enumerate it while other threads add items.
            get { lock (_lock) return _items.ToList(); }
        }
        public static int Count { get { lock (_lock) return _items.Count; } }
        /// <summary>Items not yet opened - drives the bell mark.</summary>
        public static int UnreadCount { get { lock (_lock) return _items.Count(i => !i.Read); } }

        public static void MarkRead(NotificationItem item)
        {
            bool changed;
            // Checks and sets inside the lock, so Changed fires once, only on the unread-to-read
            // change.
            lock (_lock) { changed = !item.Read; item.Read = true; }
            if (changed) Changed?.Invoke();
        }

        /// <param name="context">Dedup discriminator - an item only matches an existing one with
        /// the same topic and context.</param>
        public static NotificationItem? Add(HelpTopic topic, NotificationSeverity severity, string context = "")
        {
            if (topic == HelpTopic.None) return null;
            // Only topics marked PersistDismiss consult the saved dismissals. This costs a
            // settings load on each Add.
            var persists = HelpCatalog.Get(topic)?.PersistDismiss ?? false;
            if (persists)
            {
                // If settings fail to load, the hint counts as not dismissed and is queued.
                try { if (SettingsManager.Load().DismissedHelpHints.Contains(HelpCatalog.DismissKey(topic, context))) return null; }
                catch { }
            }
            // Plain Info or Warning help items stack. Only persistent topics and Action severity
            // deduplicate.
            var dedupe = persists || severity == NotificationSeverity.Action;
            var item = new NotificationItem { Topic = topic, Severity = severity, Context = context };
            lock (_lock)
            {
                if (dedupe)
                {
                    var existing = _items.FirstOrDefault(i =>
                        i.Kind == NotificationKind.HelpEvent && i.Topic == topic && i.Context == context);
                    // Still pending (unread) - keep it, don't stack. Once read, the SAME alert
                    // re-entering the center resurfaces as a fresh unread item.
                    if (existing is { Read: false })
                        return null;
                    if (existing is not null) _items.Remove(existing);
                }
                // Inserted at index 0 to keep the list newest first.
                _items.Insert(0, item);
            }
            Changed?.Invoke();
            return item;
        }

        /// <summary>An update notice - one bell entry per version. Returns null when this version is
        /// already queued, so a recheck can't stack duplicates.</summary>
        public static NotificationItem? AddUpdate(string version, string url, string notes)
        {
            if (string.IsNullOrWhiteSpace(version)) return null;
            lock (_lock)
            {
                // Deduplicates by exact version string among update notices only.
                if (_items.Any(i => i.Kind == NotificationKind.UpdateNotice && i.Version == version))
                    return null;
            }
            var item = new NotificationItem
            {
                Kind = NotificationKind.UpdateNotice, Severity = NotificationSeverity.Info,
                Version = version, Url = url ?? "", Body = notes ?? "",
            };
            lock (_lock) _items.Insert(0, item);
            Changed?.Invoke();
            return item;
        }

        /// <summary>A vendor news notice - one bell entry per feed item id. Returns null when the item
        /// is already queued, so a re-check can't stack duplicates.</summary>
        public static NotificationItem? AddNews(string id, string title, string body, string url)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            lock (_lock)
            {
                // Deduplicates by feed id among news notices only.
                if (_items.Any(i => i.Kind == NotificationKind.NewsNotice && i.NewsId == id))
                    return null;
            }
            var item = new NotificationItem
            {
                Kind = NotificationKind.NewsNotice, Severity = NotificationSeverity.Info,
                NewsId = id, Title = title ?? "", Body = body ?? "", Url = url ?? "",
            };
            lock (_lock) _items.Insert(0, item);
            Changed?.Invoke();
            return item;
        }

        public static void Remove(NotificationItem item)
        {
            bool removed;
            lock (_lock) removed = _items.Remove(item);
            if (removed) Changed?.Invoke();
        }

        public static void Clear()
        {
            lock (_lock) _items.Clear();
            // Raises Changed even if the list was already empty.
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Process-wide unsaved-changes flag for the Settings editor.
    /// </summary>
    public static class SettingsDirtyState
    {
        private static bool _dirty;
        public static bool IsDirty
        {
            get => _dirty;
            // Setting the same value again raises nothing.
            set { if (_dirty != value) { _dirty = value; Changed?.Invoke(); } }
        }

        /// <summary>Fires whenever IsDirty actually changes value.</summary>
        public static event Action? Changed;
    }
}
