/*
 * Holds icon glyphs as named string constants, so menus and toolbars refer to an icon by name
 * instead of repeating raw code points.
 */
namespace ObserverFtp;

/// <summary>Segoe Fluent Icons glyph constants (one source of truth for menus and toolbars).</summary>
public static class Glyphs
{
    /// <summary>
    /// Each value is a single Unicode private-use character that shows as an icon only in the
    /// matching icon font. Previous equals SortUp and Next equals SortDown, so each pair draws the
    /// same glyph.
    /// </summary>
    public const string Folder = "\uE8B7", File = "\uE8A5", Equal = "\uE94E", Right = "\uE72A", Left = "\uE72B",
        Add = "\uE710", Warning = "\uE7BA", Upload = "\uE898", Download = "\uE896", Compare = "\uE8AB",
        Link = "\uE71B", Info = "\uE946", Error = "\uEA39", Sun = "\uE706", Moon = "\uE708", Auto = "\uE7A1",
        Pc = "\uE7F4", Globe = "\uE774", History = "\uE81C", Edit = "\uE70F", Delete = "\uE74D", Rename = "\uE8AC",
        NewFolder = "\uE8F4", OpenFile = "\uE8E5", Copy = "\uE8C8", Refresh = "\uE72C", Settings = "\uE713",
        Undo = "\uE7A7", Explorer = "\uEC50", SortDown = "\uE74B", SortUp = "\uE74A", ChevronDown = "\uE70D",
        Previous = "\uE74A", Next = "\uE74B";
}
