using Zalnolin.Terminal.Core.Protocol;
using Zalnolin.Terminal.Core.Units;
namespace Zalnolin.Terminal.Core.Market;
/// <summary>
/// Static contract data for a traded instrument. Immutable once built from the
/// server's symbol data: digits, spreads and volume step are inputs for local
/// validation, so a <see cref="Digits"/> change means a new record
/// rather than mutating this one.
/// </summary>
public sealed record SymbolInfo(
    int Index,
    string Name,
    string Description,
    string Category,
    int Digits,
    decimal ContractSize,
    long MinVolume,                 // Scaled, 4 dp
    long MaxVolume,
    long VolumeStep,
    long StopsLevelPoints,          // price points (left unscaled)
    long FreezeLevelPoints,
    long SpreadPoints,
    bool Tradable,
    string Base,
    string Quote)
{
    public static SymbolInfo FromDto(int index, SymbolDto d) => new(
        index, d.Name, d.Description, d.Category, d.Digits, d.ContractSize,
        Scaled.From(d.MinLot, 4), Scaled.From(d.MaxLot, 4), Scaled.From(d.LotStep, 4),
        d.StopsLevelPoints, d.FreezeLevelPoints, d.SpreadPoints,
        d.Tradable, d.Base, d.Quote);

    public string FormatPrice(long points) => Price.Format(points, Digits);
}
/// <summary>
/// The published symbol table with an ordinal name index. Built once;
/// hot-path lookups go by <see cref="SymbolInfo.Index"/> (O(1) array access),
/// name lookup is for command parsing.
/// </summary>
public sealed class SymbolCatalog
{
    private readonly Dictionary<string, int> _byName;
    private readonly Dictionary<string, int>.AlternateLookup<ReadOnlySpan<char>> _bySpan;

    public SymbolCatalog(IEnumerable<SymbolDto> symbols)
    {
        // The index is the position in the input sequence, so it equals the array slot and
        // this[Index] gets the same record back.
        Symbols = symbols.Select((s, i) => SymbolInfo.FromDto(i, s)).ToArray();
        _byName = new Dictionary<string, int>(StringComparer.Ordinal);
        // Duplicate names do not throw: the later symbol overwrites the earlier entry, so name
        // lookup finds the last one while the array still keeps both.
        foreach (var s in Symbols) _byName[s.Name] = s.Index;
        // The span view shares the dictionary, so IndexOf can look names up from a slice of
        // command text without allocating a string.
        _bySpan = _byName.GetAlternateLookup<ReadOnlySpan<char>>();
    }

    public IReadOnlyList<SymbolInfo> Symbols { get; }
    public int Count => Symbols.Count;
    public SymbolInfo this[int index] => Symbols[index];

    public bool TryGet(string name, out SymbolInfo info)
    {
        if (_byName.TryGetValue(name, out int idx))
        {
            info = Symbols[idx];
            return true;
        }
        // On a miss, info is null despite the non-nullable type; check the return value first.
        info = null!;
        return false;
    }

    public int IndexOf(ReadOnlySpan<char> name) =>
        _bySpan.TryGetValue(name, out int idx) ? idx : -1;
}
