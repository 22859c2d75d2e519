using WelvaTo.Core.IO;
using WelvaTo.Core.Logging;

namespace WelvaTo.Core.EVBENOR;

/// <summary>
/// Zugriffsart, die der Store-Mapping-Schritt für einen Datastore-Pfad verwendet.
/// </summary>
public enum StoreAccessKind
{
    /// <summary>
    /// LocalUnc and SharedUnc are the only two access kinds for mapping a datastore path.
    /// </summary>
    LocalUnc,
    SharedUnc,
}
