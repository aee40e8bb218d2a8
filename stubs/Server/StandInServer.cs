// Stand-in of the maker's servers behind logs.example, downloads.example and the web collections (not the maker's code).
// Keeps each play log posted to /Vocalize/upload_logs.php as a file in the uploads folder and answers success;
// answers the web collection login POST to /login with the .kfn files of the collection folder; serves the files
// of the files folder for GET. Listens on 127.0.0.1 only: HTTPS with the certificate it is given, plain HTTP.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

public sealed class StandInServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private int _uploadCount;

    // Конец подписки web-коллекции: уже прошёл (не оплачено).
    public string SubscriptionEnd { get; } = DateTime.Today.AddDays(-1).ToString("dd.MM.yyyy");

    public StandInServer(string files, string uploads, string collection, X509Certificate2 certificate, int httpsPort, int httpPort)
    {
        files = Path.GetFullPath(files);
        Directory.CreateDirectory(uploads);
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            if (certificate != null) kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(certificate));
            kestrel.Listen(IPAddress.Loopback, httpPort);
        });
        _app = builder.Build();

        _app.MapPost("/Vocalize/upload_logs.php", async (HttpRequest request) =>
        {
            string file = Path.Combine(uploads, $"playlog_{DateTime.Now:yyyyMMdd_HHmmss}_{Interlocked.Increment(ref _uploadCount)}.json");
            using (var output = File.Create(file)) await request.Body.CopyToAsync(output);
            Console.WriteLine("Log saved: " + file);
            return Results.Text("success");
        });

        // Вход в web-коллекцию: логин не проверяется, в ответ — треки папки коллекции.
        _app.MapPost("/login", () => Results.Json(new
        {
            respName = new DirectoryInfo(collection).Name,
            respDate = SubscriptionEnd,
            respList = Directory.EnumerateFiles(collection, "*.kfn", SearchOption.AllDirectories).OrderBy(f => f).Select(f => new
            {
                name = Path.GetFileNameWithoutExtension(f),
                path = Path.GetRelativePath(collection, f).Replace('\\', '/'),
                created = File.GetLastWriteTime(f).ToString("yyyy-MM-dd HH:mm:ss")
            })
        }));

        _app.MapGet("/{**path}", (string path) =>
        {
            string full = Path.GetFullPath(Path.Combine(files, path ?? ""));
            if (!full.StartsWith(files + Path.DirectorySeparatorChar) || !File.Exists(full)) return Results.NotFound();
            return Results.File(full, full.EndsWith(".txt") ? "text/plain; charset=utf-8" : "application/octet-stream");
        });
    }

    public Task StartAsync() => _app.StartAsync();
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();
    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
