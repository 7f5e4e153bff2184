using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Zalnolin.Terminal.Core.Protocol;

namespace Zalnolin.Terminal.Core.Connection;

/// <summary>
/// The server's <c>/v1</c> REST routes. An error body becomes an <see cref="ApiException"/>; no
/// answer at all becomes a <see cref="TransportException"/>.
///
/// <para>Only a read is tried again, once, after <c>retryBackoff</c> when the transport failed.
/// A trading request goes out exactly once: whether it was handled is the caller's to find out.</para>
/// </summary>
public sealed class TerminalRestClient(HttpClient http, Uri baseUri, TimeSpan? retryBackoff = null,
    TimeProvider? time = null) : IDisposable
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly TimeSpan _retryBackoff = retryBackoff ?? TimeSpan.FromSeconds(1);
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    /// <summary>The session token sent as Bearer; null before sign-in.</summary>
    public string? Token { get; set; }

    public Task<MetaDto> GetMetaAsync(CancellationToken ct = default) => GetAsync<MetaDto>("v1/meta", ct);

    public Task<LoginResponse> LoginAsync(LoginRequest request, CancellationToken ct = default)
        => SendAsync<LoginResponse>(HttpMethod.Post, "v1/auth/login", request, ct);

    public Task<AccountStateDto> GetAccountAsync(CancellationToken ct = default)
        => GetAsync<AccountStateDto>("v1/account", ct);

    public Task<SymbolDto[]> GetSymbolsAsync(CancellationToken ct = default) => GetAsync<SymbolDto[]>("v1/symbols", ct);

    public Task<QuoteDto[]> GetQuotesAsync(CancellationToken ct = default) => GetAsync<QuoteDto[]>("v1/quotes", ct);

    /// <summary>Bars oldest first; <paramref name="before"/> pages back from a bar time.</summary>
    public Task<CandleDto[]> GetCandlesAsync(string symbol, Timeframe tf, int limit, long? before = null,
        CancellationToken ct = default)
        => GetAsync<CandleDto[]>(Query("v1/candles", ("symbol", symbol), ("tf", tf.ToWire()),
            ("limit", limit.ToString(Inv)), ("before", before?.ToString(Inv))), ct);

    public Task<CalcDto> CalcAsync(string symbol, string lots, CancellationToken ct = default)
        => GetAsync<CalcDto>(Query("v1/calc", ("symbol", symbol), ("lots", lots)), ct);

    /// <summary>Newest first; <paramref name="beforeId"/> pages back.</summary>
    public Task<DealDto[]> GetDealsAsync(long from, long to, int limit, long? beforeId, CancellationToken ct = default)
        => GetAsync<DealDto[]>(HistoryQuery("v1/history/deals", from, to, limit, beforeId), ct);

    public Task<LedgerEntryDto[]> GetLedgerAsync(long from, long to, int limit, long? beforeId,
        CancellationToken ct = default)
        => GetAsync<LedgerEntryDto[]>(HistoryQuery("v1/history/ledger", from, to, limit, beforeId), ct);

    public Task<OrderResultDto> PlaceOrderAsync(OrderRequest request, CancellationToken ct = default)
        => SendAsync<OrderResultDto>(HttpMethod.Post, "v1/orders", request, ct);

    public Task<PositionDto> ModifyPositionAsync(long id, ModifyPositionRequest request, CancellationToken ct = default)
        => SendAsync<PositionDto>(HttpMethod.Patch, $"v1/positions/{id}", request, ct);

    public Task<CloseResultDto> ClosePositionAsync(long id, ClosePositionRequest request, CancellationToken ct = default)
        => SendAsync<CloseResultDto>(HttpMethod.Post, $"v1/positions/{id}/close", request, ct);

    public Task<CloseAllResultDto> CloseAllAsync(CancellationToken ct = default)
        => SendAsync<CloseAllResultDto>(HttpMethod.Post, "v1/positions/close-all", new { }, ct);

    public Task<CloseAllResultDto> CloseSymbolAsync(CloseSymbolRequest request, CancellationToken ct = default)
        => SendAsync<CloseAllResultDto>(HttpMethod.Post, "v1/positions/close-symbol", request, ct);

    public Task<PendingOrderDto> ModifyOrderAsync(long id, ModifyOrderRequest request, CancellationToken ct = default)
        => SendAsync<PendingOrderDto>(HttpMethod.Patch, $"v1/orders/{id}", request, ct);

    public Task<OkDto> CancelOrderAsync(long id, CancellationToken ct = default)
        => SendAsync<OkDto>(HttpMethod.Delete, $"v1/orders/{id}", null, ct);

    public void Dispose() => http.Dispose();

    private static string HistoryQuery(string path, long from, long to, int limit, long? beforeId)
        => Query(path, ("from", from.ToString(Inv)), ("to", to.ToString(Inv)), ("limit", limit.ToString(Inv)),
            ("beforeId", beforeId?.ToString(Inv)));

    /// <summary>Absent values are left out of the query.</summary>
    private static string Query(string path, params (string Key, string? Value)[] args)
        => path + "?" + string.Join('&', args.Where(a => a.Value is not null)
            .Select(a => a.Key + "=" + Uri.EscapeDataString(a.Value!)));

    /// <summary>A read: one more try after the backoff when nothing came back.</summary>
    private async Task<T> GetAsync<T>(string path, CancellationToken ct)
    {
        try
        {
            return await SendAsync<T>(HttpMethod.Get, path, null, ct).ConfigureAwait(false);
        }
        catch (TransportException)
        {
            await Task.Delay(_retryBackoff, _time, ct).ConfigureAwait(false);
            return await SendAsync<T>(HttpMethod.Get, path, null, ct).ConfigureAwait(false);
        }
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, new Uri(baseUri, path));
        if (Token is { } token) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), ProtocolJson.Options),
                Encoding.UTF8, "application/json");

        HttpResponseMessage response;
        string text;
        try
        {
            response = await http.SendAsync(request, ct).ConfigureAwait(false);
            text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
        {
            // HttpClient.Timeout ends the request with a cancellation the caller did not ask for.
            throw new TransportException("no answer from the server in time", isTimeout: true, e);
        }
        catch (HttpRequestException e)
        {
            throw new TransportException(e.Message, isTimeout: false, e);
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                ErrorBody? error = null;
                try { error = JsonSerializer.Deserialize<ErrorEnvelope>(text, ProtocolJson.Options)?.Error; }
                catch (JsonException) { }
                throw new ApiException((int)response.StatusCode, error?.Code, error?.Message ?? response.ReasonPhrase);
            }
            try
            {
                return ProtocolJson.Deserialize<T>(text);
            }
            catch (JsonException e)
            {
                throw new TransportException("the server's answer could not be read: " + e.Message, isTimeout: false, e);
            }
        }
    }
}
