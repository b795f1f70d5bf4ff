// Stand-in for the EVNEREX update service (update-api.example, downloads.example). It answers the
// version manifest for the installer file it was started with and serves that file with Range support:
//   dotnet UpdateServer.dll --setup <installer> --version 1.2.0 --urls http://127.0.0.1:8080
using System.Security.Cryptography;

var app = WebApplication.CreateBuilder(args).Build();
string setup = Path.GetFullPath(app.Configuration["setup"] ?? throw new ArgumentException("--setup <installer> is required"));
string version = app.Configuration["version"] ?? throw new ArgumentException("--version <version> is required");

app.MapGet("/v1/update/win", () => {
    byte[] bytes = File.ReadAllBytes(setup);
    return Results.Json(new {
        version,
        // The address this server listens on, not the request's Host header.
        setupUrl = app.Urls.First().TrimEnd('/') + "/downloads/setup.exe",
        setupSha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)),
        setupSize = bytes.LongLength
    });
});
app.MapGet("/downloads/setup.exe", () => Results.File(setup, "application/octet-stream", enableRangeProcessing: true));

app.Run();
