using Zalnolin.Terminal.Core.Connection;
using Zalnolin.Terminal.Core.Protocol;

namespace Zalnolin.Terminal.Core.History;

/// <summary>
/// The server answers up to 500 rows a page and says nothing about total or truncation.
/// A page that comes back full may have more: page on with the smallest id seen as the cursor until a short page. <see cref="MaxRows"/> bounds a runaway range.
/// </summary>
public sealed class HistoryLoader(TerminalRestClient rest)
{
    public const int PageSize = 500;

    // 5000 rows = 10 pages per range. Reaching the cap marks the result as truncated.
    public int MaxRows { get; init; } = 5000;

    public async Task<HistoryData> LoadAsync(
        long from, long to, CancellationToken ct = default)
    {
        // Deals and ledger page independently; either one hitting the cap marks the whole result truncated.
        var (deals, dCut) = await PagesAsync(
            (before, c) => rest.GetDealsAsync(from, to, PageSize, before, c), d => d.Id, ct).ConfigureAwait(false);
        // Deals and ledger are fetched one after the other, not concurrently, so a cancellation or
        // failure on deals means the ledger is never requested.
        var (ledger, lCut) = await PagesAsync(
            (before, c) => rest.GetLedgerAsync(from, to, PageSize, before, c), l => l.Id, ct).ConfigureAwait(false);
        return new HistoryData(from, to, deals, ledger, dCut || lCut);
    }

    private async Task<(List<T> Rows, bool CappedTruncated)> PagesAsync<T>(
        Func<long?, CancellationToken, Task<T[]>> page, Func<T, long> id, CancellationToken ct)
    {
        var rows = new List<T>();
        long? before = null;
        while (true)
        {
            var p = await page(before, ct).ConfigureAwait(false);
            rows.AddRange(p);
            // The server accepts a continuation cursor but reports neither a total nor truncation: see the cap above.
            if (p.Length < PageSize) return (rows, false);
            // The cap is checked only after a full page, so the result can exceed MaxRows by up to
            // one page; with 500 and 5000 it stops at exactly 5000.
            if (rows.Count >= MaxRows) return (rows, true);
            // The smallest id of the page becomes the cursor, which assumes the server pages from
            // newer to older ids; a full page of equal ids would request the same page again until
            // the cap is reached.
            before = p.Min(id);
        }
    }
}
