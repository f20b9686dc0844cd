namespace AnyPaste.Core.Database;

/// <summary>A tag row; CreateTime is Unix milliseconds.</summary>
public sealed record TagRecord(long Id, string Name, long CreateTime);
