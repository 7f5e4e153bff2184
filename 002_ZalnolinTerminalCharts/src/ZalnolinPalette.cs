/*
 * Holds two colour palettes, Dark and Light, as token-name to hex-string maps with the same set of
 * keys, plus the tick-flash duration. ChartTheme.FromPalette parses a subset of these tokens with
 * SKColor.Parse. A palette that lacks any token it reads makes the indexer throw
 * KeyNotFoundException. The dark flag is passed to FromPalette separately from the palette, so the
 * caller has to keep the two in step.
 */
namespace Zalnolin.Terminal.Charts;

// Default palettes for the chart theme registry. Charts only draw tokens; the host passes one of
// these in (or the palette of its choice).
public static class ZalnolinPalette
{
    // Duration of a price-tick flash in milliseconds.
    public const int TickFlashMs = 600;

    /// <summary>
    /// Every value is an opaque #RRGGBB string. FromPalette adds alpha itself, for example border
    /// at 120 for the grid, so no alpha belongs here. Tokens such as sectionTint, chips and the Cvd
    /// colours are not read by FromPalette.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Dark = new Dictionary<string, string>
    {
        ["bg"] = "#0A0F1A",
        ["surface"] = "#111827",
        ["surface2"] = "#182133",
        ["sectionTint"] = "#131C2E",
        ["inkBand"] = "#0B1324",
        ["textOnInk"] = "#E8ECF3",
        ["textOnInk2"] = "#A9B3C4",
        ["brassOnInk"] = "#E0B467",
        ["linkOnInk"] = "#7C95FF",
        ["borderOnInk"] = "#24314D",
        ["text"] = "#E8ECF3",
        ["text2"] = "#A9B3C4",
        ["text3"] = "#8C97AB",
        ["border"] = "#263247",
        ["borderStrong"] = "#5A6A86",
        ["primary"] = "#7C95FF",
        ["onPrimary"] = "#0A0F1A",
        ["primarySoft"] = "#172040",
        ["brass"] = "#E0B467",
        ["brassSoft"] = "#2A2213",
        ["buy"] = "#34C48E",
        ["sell"] = "#FF6B70",
        ["onBuy"] = "#0A0F1A",
        ["onSell"] = "#0A0F1A",
        ["buyChip"] = "#0F2A22",
        ["sellChip"] = "#2E1518",
        ["buyCvd"] = "#6AA8FF",
        ["sellCvd"] = "#FF9A4D",
        ["onBuyCvd"] = "#0A0F1A",
        ["onSellCvd"] = "#0A0F1A",
        ["warning"] = "#F2B441",
        ["warningChip"] = "#2B2210",
        ["info"] = "#6AA8FF",
        ["critical"] = "#FF6B70"
    };

    /// <summary>
    /// inkBand and the OnInk tokens have the same values as in Dark, so ink bands look alike in
    /// both modes. The Light accents are darker, for example brass #855A12 against #E0B467.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Light = new Dictionary<string, string>
    {
        ["bg"] = "#F7F8FA",
        ["surface"] = "#FFFFFF",
        ["surface2"] = "#EFF2F6",
        ["sectionTint"] = "#EEF1F6",
        ["inkBand"] = "#0B1324",
        ["textOnInk"] = "#E8ECF3",
        ["textOnInk2"] = "#A9B3C4",
        ["brassOnInk"] = "#E0B467",
        ["linkOnInk"] = "#7C95FF",
        ["borderOnInk"] = "#24314D",
        ["text"] = "#0E1626",
        ["text2"] = "#4A5568",
        ["text3"] = "#5F6878",
        ["border"] = "#DCE1E8",
        ["borderStrong"] = "#7A8498",
        ["primary"] = "#2347D9",
        ["onPrimary"] = "#FFFFFF",
        ["primarySoft"] = "#E8EEFF",
        ["brass"] = "#855A12",
        ["brassSoft"] = "#F6EBD6",
        ["buy"] = "#0B7A53",
        ["sell"] = "#C2333A",
        ["onBuy"] = "#FFFFFF",
        ["onSell"] = "#FFFFFF",
        ["buyChip"] = "#E3F4EC",
        ["sellChip"] = "#FCE8E9",
        ["buyCvd"] = "#1F5FBF",
        ["sellCvd"] = "#A84C08",
        ["onBuyCvd"] = "#FFFFFF",
        ["onSellCvd"] = "#FFFFFF",
        ["warning"] = "#9A5B00",
        ["warningChip"] = "#FDF1DC",
        ["info"] = "#1F5FBF",
        ["critical"] = "#C2333A"
    };
}
