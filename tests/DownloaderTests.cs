/*
 * Tests Downloader sync and verification against a real loopback ServerFile and a temporary
 * install folder. Each test builds its own manifest, either inline or downloaded from the server.
 * It then checks three things: the returned counts, the bytes on disk, and which requests the
 * server logged. Progress goes to Registro, which records reports synchronously, so assertions on
 * the last report see every report.
 */
using System.Security.Cryptography;
using Xunit;

namespace Dalvaro.Launcher.Tests;

public sealed class DownloaderTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty folder, and
    /// Dispose deletes it recursively.
    /// </summary>
    private readonly string _cartella = Directory.CreateTempSubdirectory("launcher-client-").FullName;

    public void Dispose() => Directory.Delete(_cartella, true);

    /// <summary>
    /// Random content means a hash from a separate Dati call mismatches the served file in
    /// practice; several tests rely on that.
    /// </summary>
    internal static byte[] Dati(int lunghezza) => RandomNumberGenerator.GetBytes(lunghezza);

    /// <summary>
    /// Lowercase hex, the form the manifest normally carries.
    /// </summary>
    internal static string Sha(byte[] dati) => Convert.ToHexString(SHA256.HashData(dati)).ToLowerInvariant();

    /// <summary>
    /// Raccoglie i report nell'ordine in cui arrivano, senza passare da un thread.
    /// </summary>
    private sealed class Registro : List<Avanzamento>, IProgress<Avanzamento>
    {
        /// <summary>
        /// Runs inline on the reporting thread, unlike Progress&lt;T&gt;. After the await the list
        /// is complete and in order.
        /// </summary>
        public void Report(Avanzamento value) => Add(value);
    }

    [Fact]
    public async Task SincronizzaAsync_TieneIValidiScaricaIMancantiERiprendeIPart()
    {
        await using ServerFile server = await ServerFile.AvviaAsync();
        // Covers three cases: a file already valid locally, one missing under a folder whose name
        // has a space, and one half-downloaded as a ".part".
        byte[] valido = Dati(1000), mancante = Dati(2000), ripreso = Dati(3000);
        server.Scrivi("valido.dat", valido);
        server.Scrivi("con spazio/mancante.dat", mancante);
        server.Scrivi("ripreso.dat", ripreso);
        // The $$ raw string keeps single braces as JSON and uses double braces for interpolation.
        server.Scrivi("manifest.json", System.Text.Encoding.UTF8.GetBytes($$"""
            {
              "baseUrl": "{{server.Indirizzo}}",
              "files": [
                { "path": "valido.dat", "size": 1000, "sha256": "{{Sha(valido)}}" },
                { "path": "con spazio/mancante.dat", "size": 2000, "sha256": "{{Sha(mancante)}}" },
                { "path": "ripreso.dat", "size": 3000, "sha256": "{{Sha(ripreso).ToUpperInvariant()}}" }
              ]
            }
            """));
        File.WriteAllBytes(Path.Combine(_cartella, "valido.dat"), valido);
        // The ".part" holds the first 1200 of 3000 bytes; the download should resume from there.
        File.WriteAllBytes(Path.Combine(_cartella, "ripreso.dat.part"), ripreso[..1200]);

        Manifest manifest = await Manifest.ScaricaAsync(server.Indirizzo + "/manifest.json", CancellationToken.None);
        var progressi = new Registro();
        RisultatoSincronizzazione risultato = await Downloader.SincronizzaAsync(manifest, _cartella, progressi, CancellationToken.None);

        // Two downloads (the missing file and the resumed one) plus one file already valid.
        Assert.Equal((2, 1), (risultato.FileScaricati, risultato.FileGiaValidi));
        Assert.Empty(risultato.FileFalliti);
        Assert.Equal(valido, File.ReadAllBytes(Path.Combine(_cartella, "valido.dat")));
        Assert.Equal(mancante, File.ReadAllBytes(Path.Combine(_cartella, "con spazio", "mancante.dat")));
        Assert.Equal(ripreso, File.ReadAllBytes(Path.Combine(_cartella, "ripreso.dat")));
        // After success no ".part" file remains anywhere in the tree.
        Assert.Empty(Directory.GetFiles(_cartella, "*.part", SearchOption.AllDirectories));
        Assert.Equal(100, progressi[^1].PercentualeComplessiva);
        Assert.DoesNotContain(server.Richieste, r => r.Path == "/valido.dat");
        // Resuming sends a Range header starting at the ".part" length, 1200.
        Assert.Contains(("/ripreso.dat", "bytes=1200-"), server.Richieste);
    }

    /// <summary>
    /// The served 500 bytes never match the manifest hash. The test expects exactly two requests
    /// for the file, a failure entry, and an empty folder with no final file and no ".part".
    /// </summary>
    [Fact]
    public async Task SincronizzaAsync_HashSbagliatoDopoDueRichiesteNonLasciaFile()
    {
        await using ServerFile server = await ServerFile.AvviaAsync();
        server.Scrivi("rotto.dat", Dati(500));
        var manifest = new Manifest
        {
            BaseUrl = server.Indirizzo,
            Files = { new ManifestFile { Path = "rotto.dat", Size = 500, Sha256 = Sha(Dati(500)) } },
        };

        RisultatoSincronizzazione risultato = await Downloader.SincronizzaAsync(manifest, _cartella, new Registro(), CancellationToken.None);

        Assert.Equal(["rotto.dat"], risultato.FileFalliti);
        Assert.Equal(2, server.Richieste.Count(r => r.Path == "/rotto.dat"));
        Assert.Empty(Directory.GetFiles(_cartella));
    }

    /// <summary>
    /// The server sends 300 of 1000 bytes, then drops the connection after 300 ms. The file fails,
    /// a report shows 300 bytes, and no report carries a negative speed.
    /// </summary>
    [Fact]
    public async Task SincronizzaAsync_FileFallitoDopoUnAvanzamentoNonDaVelocitaNegativa()
    {
        await using ServerFile server = await ServerFile.AvviaAsync();
        byte[] contenuto = Dati(1000);
        server.Blocca["/interrotto.dat"] = contenuto[..300];
        server.Stallo = TimeSpan.FromMilliseconds(300);
        var manifest = new Manifest
        {
            BaseUrl = server.Indirizzo,
            Files = { new ManifestFile { Path = "interrotto.dat", Size = 1000, Sha256 = Sha(contenuto) } },
        };
        var progressi = new Registro();

        RisultatoSincronizzazione risultato = await Downloader.SincronizzaAsync(manifest, _cartella, progressi, CancellationToken.None);

        Assert.Equal(["interrotto.dat"], risultato.FileFalliti);
        Assert.Contains(progressi, p => p.ByteScaricatiTotali == 300);
        Assert.All(progressi, p => Assert.True(p.VelocitaBytesAlSecondo >= 0));
    }

    /// <summary>
    /// "../x" points outside the install folder. The call must throw InvalidDataException, and
    /// nothing may be written anywhere under the parent temp folder.
    /// </summary>
    [Fact]
    public async Task SincronizzaAsync_RifiutaUnPathFuoriDallaCartella()
    {
        string client = Path.Combine(_cartella, "client");
        var manifest = new Manifest { Files = { new ManifestFile { Path = "../x", Size = 1, Sha256 = Sha([1]) } } };

        await Assert.ThrowsAsync<InvalidDataException>(
            () => Downloader.SincronizzaAsync(manifest, client, new Registro(), CancellationToken.None));

        Assert.Empty(Directory.GetFiles(_cartella, "*", SearchOption.AllDirectories));
    }

    /// <summary>
    /// With Stallo left infinite the server never finishes, so the 1-second token cancels
    /// mid-download. ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
    /// </summary>
    [Fact]
    public async Task SincronizzaAsync_AnnullatoLasciaIlPart()
    {
        await using ServerFile server = await ServerFile.AvviaAsync();
        byte[] contenuto = Dati(1000);
        server.Blocca["/lento.dat"] = contenuto[..300];
        var manifest = new Manifest
        {
            BaseUrl = server.Indirizzo,
            Files = { new ManifestFile { Path = "lento.dat", Size = 1000, Sha256 = Sha(contenuto) } },
        };
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => Downloader.SincronizzaAsync(manifest, _cartella, new Registro(), cts.Token));

        // The 300 received bytes stay in the ".part" for a later resume, and the final file is not
        // created.
        Assert.Equal(contenuto[..300], File.ReadAllBytes(Path.Combine(_cartella, "lento.dat.part")));
        Assert.False(File.Exists(Path.Combine(_cartella, "lento.dat")));
    }

    /// <summary>
    /// Verification uses only local files and needs no server.
    /// </summary>
    [Fact]
    public async Task VerificaIntegritaAsync_RitornaICorrottiEIMancanti()
    {
        byte[] buono = Dati(100), corrotto = Dati(100);
        File.WriteAllBytes(Path.Combine(_cartella, "buono.dat"), buono);
        // Written from fresh random bytes, so the file differs from the hashed "corrotto" buffer
        // at the same size.
        File.WriteAllBytes(Path.Combine(_cartella, "corrotto.dat"), Dati(100));
        var manifest = new Manifest
        {
            Files =
            {
                new ManifestFile { Path = "buono.dat", Size = 100, Sha256 = Sha(buono) },
                new ManifestFile { Path = "corrotto.dat", Size = 100, Sha256 = Sha(corrotto) },
                new ManifestFile { Path = "mancante.dat", Size = 100, Sha256 = Sha(buono) },
            },
        };

        IReadOnlyList<string> nonValidi = await Downloader.VerificaIntegritaAsync(manifest, _cartella, new Registro(), CancellationToken.None);

        // Both a corrupted file and an absent file count as invalid, listed in manifest order.
        Assert.Equal(["corrotto.dat", "mancante.dat"], nonValidi);
    }
}
