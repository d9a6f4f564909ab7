/*
 * Hosts a minimal ASP.NET Core app on loopback for the tests. A middleware registered ahead of the
 * static file handler logs every request. It then either stalls on a Blocca path or passes the
 * request on to serve files from Radice. Scrivi puts the content in place, AvviaAsync must finish
 * before Indirizzo is read, and DisposeAsync stops the app before deleting the folder.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;

namespace Dalvaro.Launcher.Tests;

/// <summary>
/// File server su 127.0.0.1 per i test: serve la cartella Radice e registra ogni richiesta
/// (path e header Range). Un path in Blocca riceve i suoi primi byte e poi nessun altro: dopo
/// Stallo la connessione cade.
/// </summary>
public sealed class ServerFile : IAsyncDisposable
{
    private readonly WebApplication _app;

    public string Radice { get; } = Directory.CreateTempSubdirectory("launcher-server-").FullName;
    /// <summary>
    /// Guarded by a lock because requests may be handled on several threads at once.
    /// </summary>
    public List<(string Path, string Range)> Richieste { get; } = new();
    /// <summary>
    /// Keys are request paths with a leading slash, such as "/lento.dat".
    /// </summary>
    public Dictionary<string, byte[]> Blocca { get; } = new();
    /// <summary>
    /// When infinite, the stall lasts until the client disconnects, because RequestAborted cancels
    /// the delay.
    /// </summary>
    public TimeSpan Stallo { get; set; } = Timeout.InfiniteTimeSpan;
    public string Indirizzo => _app.Urls.First();

    private ServerFile()
    {
        _app = WebApplication.Create();
        // Port 0 lets the operating system pick a free port.
        _app.Urls.Add("http://127.0.0.1:0");
        _app.Use(async (HttpContext ctx, RequestDelegate next) =>
        {
            lock (Richieste)
                Richieste.Add((ctx.Request.Path.Value!, ctx.Request.Headers.Range.ToString()));
            if (Blocca.TryGetValue(ctx.Request.Path.Value!, out byte[]? inizio))
            {
                await ctx.Response.Body.WriteAsync(inizio);
                // The flush makes the client receive the prefix before the stall begins.
                await ctx.Response.Body.FlushAsync();
                await Task.Delay(Stallo, ctx.RequestAborted);
                // Drops the connection without ending the response, so the client sees a truncated
                // body.
                ctx.Abort();
                return;
            }
            await next(ctx);
        });
        // Without ServeUnknownFileTypes, extensions with no known content type such as ".dat"
        // would not be served.
        _app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Radice),
            ServeUnknownFileTypes = true,
        });
    }

    /// <summary>
    /// The constructor is private so that a caller cannot use the server before StartAsync binds
    /// the port.
    /// </summary>
    public static async Task<ServerFile> AvviaAsync()
    {
        var server = new ServerFile();
        await server._app.StartAsync();
        return server;
    }

    public void Scrivi(string path, byte[] contenuto)
    {
        string percorso = Path.Combine(Radice, path);
        // Creates parent folders for nested paths such as "con spazio/mancante.dat".
        Directory.CreateDirectory(Path.GetDirectoryName(percorso)!);
        File.WriteAllBytes(percorso, contenuto);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        Directory.Delete(Radice, true);
    }
}
