// Stand-in for the game server's status endpoint, which is not to be had here; it is not the game server.
// It serves GET /status over HTTPS only, with the state given as its first argument, at the address given
// with --urls, using a self-signed localhost certificate made at start and written to localhost.pem.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

var state = args[0];
var request = new CertificateRequest("CN=localhost", ECDsa.Create(), HashAlgorithmName.SHA256);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost");
request.CertificateExtensions.Add(names.Build());
var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
File.WriteAllText("localhost.pem", certificate.ExportCertificatePem());

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
var app = builder.Build();
app.MapGet("/status", () => Results.Json(new { schema = 1, service = "calretra-game", state, checkedAtUtc = DateTimeOffset.UtcNow }));
app.Run();
