// Stand-in for the four outside servers Satellaview+ calls: the time API, the secrets service,
// the broadcast data server and the radio stream. It is not those services; it serves the data
// folder given with --data on the loopback address given with --urls.
using System.IO.Compression;
using System.Text;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var data = Path.GetFullPath(app.Configuration["data"] ?? "data");
var username = app.Configuration["username"] ?? "satellaview";
var password = app.Configuration["password"] ?? "stand-in";
var basicAuth = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{password}"));

// One line a request, so a caller can see what was asked for.
app.Use(async (context, next) =>
{
    Console.WriteLine($"{context.Request.Method} {context.Request.Path}");
    await next();
});

// Time API: the machine's current time in the asked zone, ISO 8601 without offset.
app.MapGet("/api/Time/current/zone", (string timeZone) =>
{
    if (!TimeZoneInfo.TryFindSystemTimeZoneById(timeZone, out var zone))
        return Results.BadRequest();
    var now = TimeZoneInfo.ConvertTime(DateTime.UtcNow, zone);
    return Results.Json(new { dateTime = now.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), timeZone });
});

// Secrets service: hands out the broadcast server's credentials to any Bearer token.
app.MapGet("/v3/configs/config/secrets/download", (HttpRequest request) =>
    request.Headers.Authorization.ToString().StartsWith("Bearer ")
        ? Results.Json(new Dictionary<string, string> { ["SATELLAVIEW_USERNAME"] = username, ["SATELLAVIEW_PASSWORD"] = password })
        : Results.Unauthorized());

// Broadcast server: a dated schedule, else the station's everyday default.xml.
app.MapGet("/client/schedule/broadcast/{name}.xml", (string name, HttpRequest request) =>
{
    if (request.Headers.Authorization != basicAuth)
        return Results.Unauthorized();
    var file = Path.Combine(data, "schedule", Path.GetFileName(name) + ".xml");
    if (!File.Exists(file))
        file = Path.Combine(data, "schedule", "default.xml");
    return File.Exists(file) ? Results.File(file, "application/xml") : Results.NotFound();
});

// Broadcast server: the emulator's SatData folder, zipped.
app.MapGet("/client/satdata/{emulator}.zip", (string emulator, HttpRequest request) =>
{
    if (request.Headers.Authorization != basicAuth)
        return Results.Unauthorized();
    var folder = Path.Combine(data, "satdata", Path.GetFileName(emulator));
    if (!Directory.Exists(folder))
        return Results.NotFound();
    using var zip = new MemoryStream();
    ZipFile.CreateFromDirectory(folder, zip);
    return Results.Bytes(zip.ToArray(), "application/zip");
});

// Radio stream: like a station's, it does not end. The WAV file in <data>/stream is sent once with
// its RIFF and data lengths set open-ended, then its samples over and over until the client hangs up.
app.MapGet("/stream", async (HttpContext context) =>
{
    var file = Directory.EnumerateFiles(Path.Combine(data, "stream"), "*.wav").FirstOrDefault();
    if (file == null)
    {
        context.Response.StatusCode = StatusCodes.Status404NotFound;
        return;
    }
    var wav = File.ReadAllBytes(file);
    var samplesAt = wav.AsSpan().IndexOf("data"u8) + 8;
    BitConverter.TryWriteBytes(wav.AsSpan(4), uint.MaxValue);
    BitConverter.TryWriteBytes(wav.AsSpan(samplesAt - 4), uint.MaxValue);
    context.Response.ContentType = "audio/wav";
    await context.Response.Body.WriteAsync(wav, context.RequestAborted);
    while (!context.RequestAborted.IsCancellationRequested)
        await context.Response.Body.WriteAsync(wav.AsMemory(samplesAt), context.RequestAborted);
});

app.Run();
