/*
 * Maps PasteType values to serialized names, display labels and a paste preference rank.
 * SerialName and FromSerialName are inverses over the seven listed types. SerialName throws on any
 * other value, and FromSerialName returns null for an unrecognised name.
 */
namespace AnyPaste.Core;

public static class PasteTypeExtensions
{
    /// <summary>Serialized spelling of the type.</summary>
    public static string SerialName(this PasteType type) => type switch
    {
        PasteType.Text => "text",
        PasteType.Url => "url",
        PasteType.Html => "html",
        PasteType.File => "files",
        PasteType.Image => "images",
        PasteType.Rtf => "rtf",
        PasteType.Color => "color",
        _ => throw new ArgumentOutOfRangeException(nameof(type)),
    };

    /// <summary>
    /// Matching is exact and case-sensitive: "Text" or "file" returns null. File and Image map from
    /// the plural spellings.
    /// </summary>
    public static PasteType? FromSerialName(string serialName) => serialName switch
    {
        "text" => PasteType.Text,
        "url" => PasteType.Url,
        "html" => PasteType.Html,
        "files" => PasteType.File,
        "images" => PasteType.Image,
        "rtf" => PasteType.Rtf,
        "color" => PasteType.Color,
        _ => null,
    };

    /// <summary>
    /// Paste-time preference order for overlapping representations; lower comes first.
    /// </summary>
    public static int Priority(this PasteType type) => type switch
    {
        PasteType.Text => 0,
        PasteType.Url => 1,
        PasteType.Image => 2,
        PasteType.Rtf => 3,
        PasteType.Html => 4,
        PasteType.Color => 5,
        PasteType.File => 6,
        _ => 99,
    };

    /// <summary>
    /// Unlike SerialName, an unlisted value gives "?" instead of throwing.
    /// </summary>
    public static string DisplayName(this PasteType type) => type switch
    {
        PasteType.Text => "Text",
        PasteType.Url => "Link",
        PasteType.Html => "HTML",
        PasteType.File => "File",
        PasteType.Image => "Image",
        PasteType.Rtf => "RTF",
        PasteType.Color => "Color",
        _ => "?",
    };
}
