namespace AnyPaste.Core;

/// <summary>Lifecycle state of a stored clip.</summary>
public enum PasteState
{
    /// <summary>
    /// Deleted rows are hidden from lists, dedup and upload but still occupy storage.
    /// </summary>
    Deleted = -1,
    Loading = 0,
    Loaded = 1,
}
