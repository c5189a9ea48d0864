// Stand-in for an OpenAI-style chat-completions provider, which can't be had here. It stands in for a
// model and invents nothing: POST .../chat/completions with the Bearer key it was started with answers
// a chat completion whose message content is the text of the last user message; another key gets 401.
// It listens on localhost over HTTPS with a self-signed certificate for localhost that it makes at
// start and writes out as PEM, so that a client can trust it (SSL_CERT_FILE).
// Usage: dotnet run --project stubs/AiProvider -- <port> <api key> <certificate .pem path>
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? int.Parse(args[0]) : 5443;
var apiKey = args.Length > 1 ? args[1] : "test-key";
var pemPath = Path.GetFullPath(args.Length > 2 ? args[2] : "aiprovider.pem");

using var rsa = RSA.Create(2048);
var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost");
names.AddIpAddress(IPAddress.Loopback);
request.CertificateExtensions.Add(names.Build());
request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
File.WriteAllText(pemPath, certificate.ExportCertificatePem() + "\n");

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate)));
var app = builder.Build();

app.MapPost("/{**path}", async (HttpContext context, string path) =>
{
    if (!path.TrimEnd('/').EndsWith("chat/completions", StringComparison.Ordinal)) return Results.NotFound();
    if (context.Request.Headers.Authorization.ToString() != "Bearer " + apiKey) return Results.StatusCode(401);
    var body = await JsonNode.ParseAsync(context.Request.Body);
    var last = body?["messages"]?.AsArray().LastOrDefault(m => (string)m?["role"] == "user");
    if (last == null) return Results.BadRequest();
    var content = last["content"] is JsonArray parts
        ? string.Concat(parts.Select(p => (string)p?["text"]))
        : (string)last["content"];
    return Results.Json(new
    {
        id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
        @object = "chat.completion",
        created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        model = (string)body["model"],
        choices = new[] { new { index = 0, message = new { role = "assistant", content }, finish_reason = "stop" } },
    });
});

Console.WriteLine($"AI provider stand-in on https://localhost:{port}/v1, certificate {pemPath}");
app.Run();
