/*
 * Stand-in for the web portal: a small local web server that answers the calls CloudService makes,
 * as CloudService reads them, and serves the update files that AutoUpdateService asks for.
 *   dotnet Portal.dll [--http PORT] [--https PORT] [--users FILE] [--customers FILE] [--store DIR]
 *                     [--update-version V --update-installer FILE]
 * It listens on 127.0.0.1 (HTTP on PORT, 0 picks a free one; HTTPS with the certificate named by
 * PCDOC_PORTAL_CERT / PCDOC_PORTAL_KEY, for portal.example) and prints "portal http://127.0.0.1:PORT".
 * Users ("email;password" a line) are kept in memory; customers are "email;number;name" lines; each
 * upload is stored as STORE/<email>/<file name>.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, config.GetValue("http", 0));
    if (config["https"] is { } httpsPort)
    {
        var certificate = X509Certificate2.CreateFromPemFile(
            Environment.GetEnvironmentVariable("PCDOC_PORTAL_CERT")!, Environment.GetEnvironmentVariable("PCDOC_PORTAL_KEY"));
        kestrel.Listen(IPAddress.Loopback, int.Parse(httpsPort), listen => listen.UseHttps(certificate));
    }
});
var app = builder.Build();

var users = new ConcurrentDictionary<string, string>(ReadLines(config["users"])
    .Select(line => line.Split(';', 2)).Where(f => f.Length == 2).ToDictionary(f => f[0], f => f[1]));
var customers = ReadLines(config["customers"]).Select(line => line.Split(';', 3)).Where(f => f.Length == 3).ToList();
var store = Directory.CreateDirectory(config["store"] ?? Path.Combine(Path.GetTempPath(), "portal-" + Environment.ProcessId)).FullName;
var sessions = new ConcurrentDictionary<string, Session>();
var uploads = new ConcurrentDictionary<(string User, string File), Upload>();

app.Use(async (context, next) =>
{
    await next();
    Console.WriteLine($"[portal] {context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
});

var service = app.MapGroup("/ValviViaService");

service.MapGet("/ValviViaService", (HttpContext context) =>
{
    var id = Guid.NewGuid().ToString("N");
    sessions[id] = new Session();
    context.Response.Headers.SetCookie = $"SID={id}";
    return "OK";
});

service.MapGet("/UserRegistration", (HttpContext context) =>
{
    // "#" + escaped "email:password:company: :contact:street:zip:location:phone:country"
    var header = context.Request.Headers.Authorization.ToString();
    var fields = header.StartsWith('#') ? Uri.UnescapeDataString(header[1..]).Split(':') : [];
    if (fields.Length != 10 || fields[0].Length == 0 || fields[1].Length == 0)
    {
        return "Error: malformed registration";
    }
    return users.TryAdd(fields[0], fields[1]) ? "OK" : $"Error: {fields[0]} is already registered";
});

service.MapGet("/Login", (HttpContext context) =>
{
    var fields = context.Request.Headers.Authorization.ToString().Split(':', 2);
    var session = SessionOf(context);
    if (session == null || fields.Length != 2 || !users.TryGetValue(fields[0], out var password) || password != fields[1])
    {
        return "Error: invalid login";
    }
    session.User = fields[0];
    return $"OK {session.User}";
});

service.MapGet("/Logout", (HttpContext context) =>
{
    SessionOf(context)?.User = null;
    return "OK";
});

service.MapPut("/UploadFile", async (HttpContext context, string file) =>
{
    if (SessionOf(context)?.User is not { } user)
    {
        return Results.Unauthorized();
    }
    var path = Path.Combine(Directory.CreateDirectory(Path.Combine(store, user)).FullName, Path.GetFileName(file));
    using (var body = File.Create(path))
    {
        await context.Request.Body.CopyToAsync(body);
    }
    uploads[(user, file)] = new Upload(Import(path));
    return Results.Ok("OK");
});

service.MapGet("/GetStatus", (HttpContext context, string file) =>
{
    // The import takes one poll, then reports done (200) or failed (500).
    if (SessionOf(context)?.User is not { } user || !uploads.TryGetValue((user, file), out var upload))
    {
        return Results.NotFound();
    }
    return upload.Polls++ == 0 ? Results.NoContent() : upload.Data != null ? Results.Ok() : Results.StatusCode(500);
});

service.MapGet("/LoadFile", (HttpContext context, string file) =>
{
    // NAME_get.zip holds the data of the import of NAME.zip.
    var imported = file.EndsWith("_get.zip") ? file[..^"_get.zip".Length] + ".zip" : null;
    if (SessionOf(context)?.User is not { } user || imported == null
        || !uploads.TryGetValue((user, imported), out var upload) || upload.Data == null)
    {
        return Results.NotFound();
    }
    return Results.File(Zip((Path.ChangeExtension(file, ".xml"), upload.Data)), "application/octet-stream");
});

service.MapGet("/LoadCustomers", (HttpContext context) =>
{
    if (SessionOf(context)?.User is not { } user)
    {
        return Results.Unauthorized();
    }
    var lines = customers.Where(f => f[0] == user).Select(f => $"{f[1]};{f[2]}\n");
    return Results.File(Zip(("Customers.csv", System.Text.Encoding.UTF8.GetBytes(string.Concat(lines)))), "application/octet-stream");
});

app.MapGet("/updates/version-pcdoc.txt", () =>
    config["update-version"] is { } version ? Results.Text(version) : Results.NotFound());

app.MapGet("/updates/PcDocConnect.zip", () =>
    config["update-installer"] is { } installer
        ? Results.File(Zip((Path.GetFileName(installer), File.ReadAllBytes(installer))), "application/zip")
        : Results.NotFound());

await app.StartAsync();
foreach (var address in app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses)
{
    Console.WriteLine($"portal {address}");
}
await app.WaitForShutdownAsync();

Session? SessionOf(HttpContext context) =>
    context.Request.Cookies.TryGetValue("SID", out var id) && sessions.TryGetValue(id, out var session) ? session : null;

// An upload imports when it opens as a zip holding a data file; the data is that file's content.
static byte[]? Import(string path)
{
    try
    {
        using var zip = ZipFile.OpenRead(path);
        return zip.Entries.FirstOrDefault(e => e.Length > 0) is { } entry
            ? new BinaryReader(entry.Open()).ReadBytes((int)entry.Length)
            : null;
    }
    catch (InvalidDataException)
    {
        return null;
    }
}

static byte[] Zip(params (string Name, byte[] Data)[] files)
{
    using var memory = new MemoryStream();
    using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
    {
        foreach (var (name, data) in files)
        {
            using var entry = zip.CreateEntry(name).Open();
            entry.Write(data);
        }
    }
    return memory.ToArray();
}

static IEnumerable<string> ReadLines(string? path) =>
    path == null ? [] : File.ReadLines(path).Select(line => line.Trim()).Where(line => line.Length > 0);

class Session
{
    public string? User { get; set; }
}

class Upload(byte[]? data)
{
    public byte[]? Data { get; } = data;
    public int Polls { get; set; }
}
