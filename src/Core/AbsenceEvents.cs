/*
 * Holds the fixed list of absence event codes paired with their display labels, and turns a code
 * into its label.
 */
namespace Teltalin.Core;

/// <summary>Číselníky používané v online Teltalin.</summary>
public static class AbsenceEvents
{
    public static readonly IReadOnlyList<KeyValuePair<string, string>> All =
    [
        new("dovolenka", "Dovolenka"),
        new("home_office", "Home office"),
        new("platene_volno", "Platené voľno"),
        new("sluzobna_cesta", "Služobná cesta"),
        new("pracovna_neschopnost", "Pracovná neschopnosť (Nemoc)"),
        new("osetrenie_clena_rodiny", "Ošetrenie člena rodiny"),
        new("navsteva_lekara", "Návšteva lekára"),
        new("cerpanie_nahradneho_volna", "Čerpanie náhradného voľna"),
        new("neplatene_volno", "Neplatené voľno"),
    ];

    /// <summary>
    /// An unknown code falls back to itself: FirstOrDefault yields a default pair whose Value is
    /// null, so Label("xyz") returns "xyz".
    /// </summary>
    public static string Label(string value) =>
        All.FirstOrDefault(e => e.Key == value).Value ?? value;
}
