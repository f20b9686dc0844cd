namespace AnyPaste.Core;

/// <summary>Kind of content a clip holds.</summary>
public enum PasteType
{
    /// <summary>
    /// Values are stored in pasteType and exports, so existing numbers must not change.
    /// </summary>
    Text = 0,
    Url = 1,
    Html = 2,
    File = 3,
    Image = 4,
    Rtf = 5,
    Color = 6,
}
