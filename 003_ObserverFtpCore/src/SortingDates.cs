using System.Text.Json.Serialization;

namespace ObserverFtp.Core;

/// <summary>
/// The column a list is ordered on.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SortColumn
{
    /// <summary>
    /// Values are saved as names, not numbers, so renaming a member breaks saved settings while
    /// reordering does not.
    /// </summary>
    Name,
    Size,
    Modified,
}

/// <summary>
/// The date a Date and Time column reads on each side.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DateShown
{
    /// <summary>
    /// The time on the file.
    /// </summary>
    Modified,

    /// <summary>
    /// The time the file last crossed between the two.
    /// </summary>
    Transferred,
}

/// <summary>
/// Which look the app uses.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ThemeChoice
{
    /// <summary>
    /// Follows the operating system's setting.
    /// </summary>
    System,
    Dark,
    Light,
}
