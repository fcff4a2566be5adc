using System.Net;
using System.Text;
using Xunit;

namespace Calretra.ServerStatus.Tests;

public class ServerStatusClientTests
{
    private static readonly Uri Endpoint = new("https://status.test/status");
    private const string Valid = """{"schema":1,"service":"calretra-game","state":"online","checkedAtUtc":"@"}""";

    private sealed class Handler(Func<CancellationToken, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        public HttpRequestMessage? Request;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        { Request = request; return answer(token); }
    }

    private static string Stamp(string json, int shift = 0, string format = "O") =>
        json.Replace("@", DateTimeOffset.UtcNow.AddSeconds(shift).ToString(format));

    private static Task<HttpResponseMessage> Answer(int status, string body, int? length = null, string? encoding = null)
    {
        var content = new ByteArrayContent(Encoding.UTF8.GetBytes(body));
        content.Headers.ContentLength = length;
        if (encoding is not null) content.Headers.ContentEncoding.Add(encoding);
        return Task.FromResult(new HttpResponseMessage((HttpStatusCode)status) { Content = content });
    }

    private static async Task<ServerStatusResult> Check(Handler handler, CancellationToken token = default)
    {
        using var client = new ServerStatusClient(Endpoint, handler);
        return await client.CheckAsync(token).WaitAsync(TimeSpan.FromSeconds(10));
    }

    private static async Task<HttpResponseMessage> Never(CancellationToken token)
    { await Task.Delay(Timeout.Infinite, token); return null!; }

    private static async Task<ServerAvailability> Availability(Func<CancellationToken, Task<HttpResponseMessage>> answer) =>
        (await Check(new Handler(answer))).Availability;

    [Theory]
    [InlineData(200, "online", ServerAvailability.Online, "The game server is online.")]
    [InlineData(503, "maintenance", ServerAvailability.Maintenance, "The game server is undergoing maintenance.")]
    public async Task ValidDocumentGivesItsState(int status, string state, ServerAvailability expected, string detail)
    {
        var handler = new Handler(_ => Answer(status, Stamp(Valid.Replace("online", state), -30)));
        var before = DateTimeOffset.UtcNow;
        var result = await Check(handler);
        Assert.Equal((expected, detail), (result.Availability, result.Detail));
        Assert.InRange(result.CheckedAtUtc, before, DateTimeOffset.UtcNow);
        Assert.Equal(HttpMethod.Get, handler.Request!.Method);
        Assert.Equal(Endpoint, handler.Request.RequestUri);
        Assert.Contains(handler.Request.Headers.Accept, a => a.MediaType == "application/json");
        Assert.Contains(handler.Request.Headers.AcceptEncoding, e => e.Value == "identity");
    }

    [Theory]
    [InlineData("""{"schema":1,"service":"calretra-game","state":"online","checkedAtUtc":"@","extra":0}""")]
    [InlineData("""{"schema":1,"service":"calretra-game","state":"online","state":"online","checkedAtUtc":"@"}""")]
    [InlineData("""{"schema":2,"service":"calretra-game","state":"online","checkedAtUtc":"@"}""")]
    [InlineData("""{"schema":1,"service":"other-game","state":"online","checkedAtUtc":"@"}""")]
    [InlineData("""{"schema":1,"service":"calretra-game","state":"Online","checkedAtUtc":"@"}""")]
    [InlineData(Valid, 0, "yyyy-MM-ddTHH:mm:ss")]
    [InlineData(Valid, -130)]
    [InlineData(Valid, 70)]
    [InlineData("""["@"]""")]
    [InlineData("""{"schema":1,""")]
    [InlineData("""{"schema":[[[[1]]]]}""")]
    public async Task InvalidDocumentGivesUnknown(string json, int shift = 0, string format = "O") =>
        Assert.Equal(ServerAvailability.Unknown, await Availability(_ => Answer(200, Stamp(json, shift, format))));

    [Theory]
    [InlineData(302, null, null, 0, ServerAvailability.Unknown)]
    [InlineData(200, "gzip", null, 0, ServerAvailability.Unknown)]
    [InlineData(200, null, ServerStatusClient.MaximumBodyBytes + 1, 0, ServerAvailability.Unknown)]
    [InlineData(200, null, null, ServerStatusClient.MaximumBodyBytes + 1, ServerAvailability.Unknown)]
    [InlineData(200, null, null, ServerStatusClient.MaximumBodyBytes, ServerAvailability.Online)]
    public async Task ResponseOutsideTheContractGivesUnknown(int status, string? encoding, int? length, int padTo, ServerAvailability expected) =>
        Assert.Equal(expected, await Availability(_ => Answer(status, Stamp(Valid).PadRight(padTo), length, encoding)));

    [Fact]
    public async Task TransportFailureAndDeadlineGiveUnknown()
    {
        Assert.Equal(ServerAvailability.Unknown, await Availability(_ => throw new HttpRequestException("refused")));
        var started = DateTimeOffset.UtcNow;
        Assert.Equal(ServerAvailability.Unknown, await Availability(Never));
        Assert.InRange(DateTimeOffset.UtcNow - started, TimeSpan.FromSeconds(4.5), TimeSpan.FromSeconds(8));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task CallerCancellationThrows(bool before)
    {
        using var cancel = new CancellationTokenSource();
        if (before) cancel.Cancel(); else cancel.CancelAfter(200);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Check(new Handler(Never), cancel.Token));
    }

    [Theory]
    [InlineData("http://status.test/status")]
    [InlineData("status")]
    [InlineData("https://user:secret@status.test/status")]
    [InlineData("https://status.test/status#now")]
    public void EndpointOtherThanPlainAbsoluteHttpsIsRefused(string endpoint) =>
        Assert.Throws<ArgumentException>(() => new ServerStatusClient(new Uri(endpoint, UriKind.RelativeOrAbsolute)));
}
