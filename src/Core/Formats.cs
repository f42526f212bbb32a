using System.Globalization;
using System.Text.Json;

namespace Teltalin.Core;

/// <summary>Spoločné formáty: JSON API, slovenská kultúra a zápis času.</summary>
public static class Formats
{
    /// <summary>camelCase names and case-insensitive reading, as the API uses.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static readonly CultureInfo Sk = CultureInfo.GetCultureInfo("sk-SK");

    public static string Capitalize(this string text) =>
        text.Length == 0 ? text : char.ToUpper(text[0], Sk) + text[1..];

    /// <summary>Hours are not capped at a day, so 26 hours give "26:00".</summary>
    public static string Hm(TimeSpan span) => $"{(int)span.TotalHours}:{span.Minutes:00}";

    public static string Hms(TimeSpan span) => $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}";
}
