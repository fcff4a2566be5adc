using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Calretra.ServerStatus;
public enum ServerAvailability { Unknown, Online, Offline, Maintenance }
/// <summary>
/// CheckedAtUtc is the local observation time, not the server's checkedAtUtc value.
/// </summary>
public sealed record ServerStatusResult(ServerAvailability Availability, DateTimeOffset CheckedAtUtc, string Detail);
public sealed class ServerStatusClient : IDisposable
{
    public const int MaximumBodyBytes = 4096;
    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MaximumAge = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan MaximumFutureOffset = TimeSpan.FromSeconds(60);
    private readonly Uri endpoint; private readonly HttpClient http;
    public ServerStatusClient(Uri endpoint, HttpMessageHandler? handler = null)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        if (!endpoint.IsAbsoluteUri || endpoint.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(endpoint.UserInfo) || !string.IsNullOrEmpty(endpoint.Fragment)) throw new ArgumentException("Game status requires an absolute HTTPS endpoint without credentials or a fragment.", nameof(endpoint));
        this.endpoint = endpoint;
        var innerHandler = handler ?? new HttpClientHandler();
        if (innerHandler is HttpClientHandler standard)
        {
            // Re-assert hardening even when deployment code supplies a custom standard handler.
            standard.AllowAutoRedirect = false; standard.UseCookies = false; standard.UseDefaultCredentials = false;
            standard.Credentials = null; standard.DefaultProxyCredentials = null; standard.PreAuthenticate = false;
            standard.AutomaticDecompression = DecompressionMethods.None;
        }
        // Timeout stays infinite because the linked token in CheckAsync enforces the single
        // five-second deadline. Passing true makes the client dispose the handler, including one
        // supplied by the caller.
        http = new HttpClient(innerHandler, true) { Timeout = Timeout.InfiniteTimeSpan };
    }
    public async Task<ServerStatusResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Keep the complete wait + bounded read inside one clock so an unlimited header delay plus a
        // slow body cannot multiply the polling bound.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); timeout.CancelAfter(Deadline);
        using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // A bounded JSON contract is meaningful only for the exact response bytes; ask proxies for identity so both
        // the declared Content-Length and the bytes read below are the same preformatted document.
        request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true, MaxAge = TimeSpan.Zero };
        request.Headers.Pragma.ParseAdd("no-cache");
        try
        {
            // Reading only headers first leaves the body unbuffered so the bounded loop below
            // controls it.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                timeout.Token).WaitAsync(timeout.Token).ConfigureAwait(false);
            // Only a bounded, unencoded OK or Service Unavailable document produces an availability answer.
            if ((response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.ServiceUnavailable)
                || response.Content.Headers.ContentLength is > MaximumBodyBytes
                || response.Content.Headers.ContentEncoding.Count != 0) return Unknown(cancellationToken);
            var body = await response.Content.ReadAsStreamAsync(timeout.Token).WaitAsync(timeout.Token).ConfigureAwait(false);
            await using (body)
            {
                using var bytes = new MemoryStream(MaximumBodyBytes);
                var buffer = new byte[1024]; int read;
                // Content-Length may be absent or wrong, so the cap is also enforced while
                // reading. For example, four 1024-byte reads fill exactly 4096 bytes and pass, but
                // one more byte yields Unknown. WaitAsync keeps the deadline in force even if the
                // stream ignores the token.
                while ((read = await body.ReadAsync(buffer.AsMemory(), timeout.Token).AsTask().WaitAsync(timeout.Token).ConfigureAwait(false)) != 0)
                { if (bytes.Length + read > MaximumBodyBytes) return Unknown(cancellationToken); bytes.Write(buffer, 0, read); }
                // The caller's own cancellation takes precedence over a fully read body.
                cancellationToken.ThrowIfCancellationRequested();
                var observed = DateTimeOffset.UtcNow;
                var availability = Parse(bytes.ToArray(), observed);
                return new(availability, observed, Detail(availability));
            }
        }
        catch (OperationCanceledException)
        { cancellationToken.ThrowIfCancellationRequested(); return Unknown(cancellationToken); }
        // Status polling is advisory and every transport, timeout, body, JSON and stream failure has the same
        // neutral meaning. Caller cancellation was already handled distinctly above.
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or FormatException or InvalidOperationException)
        { return Unknown(cancellationToken); }
    }

    private static ServerAvailability Parse(byte[] bytes, DateTimeOffset observed)
    {
        // Malformed or deeper-than-four JSON throws JsonException, which CheckAsync maps to
        // Unknown.
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 4, AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow });
        // Only an object root can be a status document.
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            return ServerAvailability.Unknown;

        // Accept exactly the four schema members, each at most once; any other or duplicated member is rejected.
        var properties = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in document.RootElement.EnumerateObject())
            if (property.Name is not ("schema" or "service" or "state" or "checkedAtUtc")
                || !properties.TryAdd(property.Name, property.Value)) return ServerAvailability.Unknown;
        // The count check must stay first. It guarantees that all four keys exist before the
        // indexers below run, so none of them can throw.
        if (properties.Count != 4
            || properties["schema"].ValueKind != JsonValueKind.Number || !properties["schema"].TryGetInt32(out var schemaVersion) || schemaVersion != 1
            || properties["service"].ValueKind != JsonValueKind.String || properties["service"].GetString() != "calretra-game"
            || properties["state"].ValueKind != JsonValueKind.String
            || properties["checkedAtUtc"].ValueKind != JsonValueKind.String) return ServerAvailability.Unknown;
        var checkedAt = properties["checkedAtUtc"].GetString();
        // The timestamp must carry an explicit Zulu designator or numeric offset and be recent.
        if (checkedAt is null || (!checkedAt.EndsWith('Z') && !Regex.IsMatch(checkedAt, "[+-][0-9]{2}:[0-9]{2}\\z"))
            || !properties["checkedAtUtc"].TryGetDateTimeOffset(out var at)
            || observed - at > MaximumAge || at - observed > MaximumFutureOffset)
            return ServerAvailability.Unknown;
        // Matching is ordinal and case-sensitive; any other state string is Unknown.
        return properties["state"].GetString() switch { "online" => ServerAvailability.Online, "offline" => ServerAvailability.Offline, "maintenance" => ServerAvailability.Maintenance, _ => ServerAvailability.Unknown };
    }

    /// <summary>
    /// A cancelled caller gets an exception here, never an Unknown result, so every rejection path
    /// preserves the distinction.
    /// </summary>
    private static ServerStatusResult Unknown(CancellationToken cancellationToken) { cancellationToken.ThrowIfCancellationRequested(); return new(ServerAvailability.Unknown, DateTimeOffset.UtcNow, Detail(ServerAvailability.Unknown)); }
    private static string Detail(ServerAvailability availability) => availability switch { ServerAvailability.Online => "The game server is online.", ServerAvailability.Offline => "The game server is offline.", ServerAvailability.Maintenance => "The game server is undergoing maintenance.", _ => "Game server status is unavailable." };
    public void Dispose() => http.Dispose();
}
