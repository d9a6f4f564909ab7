using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Dalvaro.Launcher;

/// <summary>
/// Evento di avanzamento del sync.
/// </summary>
public sealed record Avanzamento(
    string FileCorrente,
    int IndiceFile,
    int TotaleFile,
    long ByteScaricatiTotali,
    long ByteTotali,
    double PercentualeComplessiva,
    double VelocitaBytesAlSecondo,
    string? Errore = null);

public sealed record RisultatoSincronizzazione(
    int FileScaricati,
    int FileGiaValidi,
    IReadOnlyList<string> FileFalliti);

/// <summary>
/// Core del launcher: scarica i file mancanti, verifica gli SHA-256, riprende
/// i download parziali, riprova quelli corrotti.
///
/// Scelte di design:
/// - HttpClient condiviso, senza decompressione automatica e senza timeout.
/// - File scritti come "&lt;nome&gt;.part", verificati e poi rinominati col
///   nome finale (il file precedente viene cancellato prima).
/// - Resume: se il .part e' piu' corto del file lo si riprende con una Range;
///   altrimenti e' stale e lo si riscarica da zero.
/// - Download sequenziale, un file alla volta.
/// - Retry: ogni file viene tentato al massimo due volte prima di segnarlo
///   fallito.
/// - Cancellazione: CancellationToken passa ovunque.
/// </summary>
public static class Downloader
{
    // -------- Costanti --------
    private const int BufferSize = 1024 * 1024;            // 1 MiB per lettura da stream HTTP

    /// <summary>
    /// Report throttle: during a download, progress is sent at most about 5 times a second. Forced
    /// reports bypass it.
    /// </summary>
    private static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// With decompression off, the bytes written are exactly the bytes served, so Range offsets and
    /// file sizes line up with the manifest.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.None })
    {
        // No timeout, because large files can take longer than the default 100 s; only the token
        // stops a download.
        Timeout = Timeout.InfiniteTimeSpan,
    };

    // -------- API pubblica --------

    /// <summary>
    /// Sincronizza la cartella client col manifest. Lato `progress` viene
    /// notificato l'avanzamento durante ogni download e un evento al
    /// termine di ogni file. La RisultatoSincronizzazione ritorna quanti file sono
    /// stati scaricati vs quanti erano gia' validi vs falliti.
    ///
    /// In caso di `ct` cancellato: i .part in corso vengono LASCIATI
    /// sul disco (utile per il resume al prossimo avvio).
    /// </summary>
    public static async Task<RisultatoSincronizzazione> SincronizzaAsync(
        Manifest manifest,
        string cartellaClient,
        IProgress<Avanzamento> progress,
        CancellationToken ct)
    {
        Directory.CreateDirectory(cartellaClient);

        // http://host/cartella -> http://host/cartella/  (il resolve degli URL relativi e' preciso)
        string baseUrl = manifest.BaseUrl.EndsWith('/') ? manifest.BaseUrl : manifest.BaseUrl + "/";

        // The total covers every file, including ones already valid, so the percentage starts from
        // the bytes already present.
        long byteTotali = manifest.Files.Sum(f => f.Size);
        long byteScaricati = 0;

        int fileGiaValidi = 0;
        int fileScaricati = 0;
        var falliti = new List<string>();
        var daScaricare = new List<ManifestFile>();

        // Pass 1: controllo veloce sulla sola dimensione. La verifica completa
        // degli SHA-256 la fa VerificaIntegritaAsync.
        foreach (ManifestFile f in manifest.Files)
        {
            string percorsoLocale = PercorsoLocale(cartellaClient, f.Path);

            // Pass 1 checks size only. A file of the right size but wrong content is counted as
            // valid here, and only VerificaIntegritaAsync catches it.
            if (File.Exists(percorsoLocale) && new FileInfo(percorsoLocale).Length == f.Size)
            {
                byteScaricati += f.Size;
                fileGiaValidi++;
            }
            else
            {
                daScaricare.Add(f);
            }
        }

        // Tracciamo l'andamento complessivo in uno Stopwatch, usato per
        // limitare la frequenza dei report e calcolare la velocita'.
        var stopwatch = Stopwatch.StartNew();
        TimeSpan ultimoReport = TimeSpan.Zero;
        // The speed baseline starts at the bytes already present, so they do not show up as a
        // speed spike in the first report.
        long byteUltimoReport = byteScaricati;

        // Primo report (per riempire la UI subito, anche se c'e' nulla da fare).
        ReportAvanzamento("", fileGiaValidi, 0, true);

        // Numbering continues after the files already valid; for example, with 7 valid files, the
        // first download is reported as number 8.
        int indice = fileGiaValidi;

        // Pass 2: download sequenziale dei file mancanti.
        foreach (ManifestFile file in daScaricare)
        {
            ct.ThrowIfCancellationRequested();
            indice++;

            if (await ScaricaFileConRetryAsync(
                    file,
                    baseUrl,
                    cartellaClient,
                    extra => ReportAvanzamento(file.Path, indice, extra, false),
                    ct))
            {
                // The manifest size is added only on success; partial bytes are sent only as
                // "extra" in throttled reports.
                byteScaricati += file.Size;
                fileScaricati++;
            }
            else
            {
                falliti.Add(file.Path);
            }

            // Forced report after each file, whether it succeeded or failed, so the UI does not
            // stay on stale throttled figures.
            ReportAvanzamento(file.Path, indice, 0, true);
        }

        return new RisultatoSincronizzazione(fileScaricati, fileGiaValidi, falliti);

        void ReportAvanzamento(string fileCorrente, int indiceFile,
            long byteFileCorrenteExtra, bool forza)
        {
            TimeSpan adesso = stopwatch.Elapsed;
            bool devoEmettere = forza ||
                                (adesso - ultimoReport) >= ReportInterval;

            if (!devoEmettere)
                return;

            long byteCorrenti = byteScaricati + byteFileCorrenteExtra;
            // Speed is measured over the interval since the last report. Two reports in the same
            // tick give 0, not a division by zero. A failed file or a retry takes back the partial
            // bytes already reported: that counts as 0, not as a negative speed.
            double secondiTrascorsi = (adesso - ultimoReport).TotalSeconds;
            long byteDaUltimoReport = Math.Max(0, byteCorrenti - byteUltimoReport);
            double velocita = secondiTrascorsi > 0 ? byteDaUltimoReport / secondiTrascorsi : 0;

            ultimoReport = adesso;
            byteUltimoReport = byteCorrenti;

            // An empty manifest, or one whose sizes are all zero, reports 100% instead of dividing
            // by zero.
            double percentuale = byteTotali > 0
                ? (double)byteCorrenti / byteTotali * 100
                : 100;

            progress.Report(new Avanzamento(
                fileCorrente,
                indiceFile,
                manifest.Files.Count,
                byteCorrenti,
                byteTotali,
                percentuale,
                velocita));
        }
    }

    /// <summary>
    /// Tenta il download di un singolo file al massimo due volte. Le
    /// cancellazioni non vengono ritentate.
    /// </summary>
    private static async Task<bool> ScaricaFileConRetryAsync(
        ManifestFile file,
        string baseUrl,
        string cartellaClient,
        Action<long> onByteScaricati,
        CancellationToken ct)
    {
        // A hash mismatch returns false rather than throwing, but it still uses up one attempt of
        // the loop.
        const int tentativi = 2;

        for (int tentativo = 0; tentativo < tentativi; tentativo++)
        {
            try
            {
                if (await ScaricaFileUnaVoltaAsync(file, baseUrl, cartellaClient, onByteScaricati, ct))
                    return true;
            }
            catch (OperationCanceledException)
            {
                // Rethrown before the general catch, so cancellation is never swallowed as a
                // failure to retry.
                throw;
            }
            catch (Exception)
            {
                if (tentativo == tentativi - 1)
                    return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Scarica un singolo file con eventuale resume. Lavora direttamente su
    /// stream/file per non allocare buffer grossi.
    /// </summary>
    private static async Task<bool> ScaricaFileUnaVoltaAsync(
        ManifestFile file,
        string baseUrl,
        string cartellaClient,
        Action<long> onByteScaricati,
        CancellationToken ct)
    {
        string localPath = PercorsoLocale(cartellaClient, file.Path);
        string partPath = localPath + ".part";

        string? cartellaDestinazione = Path.GetDirectoryName(localPath);
        if (!string.IsNullOrEmpty(cartellaDestinazione))
            Directory.CreateDirectory(cartellaDestinazione);

        // ---- Check resume ----
        // Se c'e' gia' un .part piu' corto del file, useremo la Range parziale.
        // Se non e' piu' corto (stale da vecchia versione del manifest, o gia'
        // completo e non riprendibile) lo cancello.
        long byteEsistenti = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
        // A .part at least as long as the declared size cannot be resumed with a valid Range, so
        // it is discarded.
        if (byteEsistenti >= file.Size)
        {
            File.Delete(partPath);
            byteEsistenti = 0;
        }

        string url = CostruisciUrl(baseUrl, file.Path);

        using var requestMessage = new HttpRequestMessage(HttpMethod.Get, url);
        if (byteEsistenti > 0)
            requestMessage.Headers.Range = new RangeHeaderValue(byteEsistenti, null);

        using HttpResponseMessage response = await Http.SendAsync(
            requestMessage,
            HttpCompletionOption.ResponseHeadersRead,
            ct);

        response.EnsureSuccessStatusCode();

        bool risposta206 = response.StatusCode == HttpStatusCode.PartialContent;
        // Append only if the server honoured the Range. A 200 response carries the whole file, and
        // appending it would corrupt the .part.
        FileMode modalitaScrittura = byteEsistenti > 0 && risposta206
            ? FileMode.Append
            : FileMode.Create;

        // Risposta non-206 -> file scaricato per intero. Dobbiamo ricominciare
        // dall'inizio del .part (cancellarlo / ricrearlo).
        if (modalitaScrittura == FileMode.Create)
            byteEsistenti = 0;

        // ---- Stream: leggo dalla risposta e scrivo nel .part ----
        await using (Stream httpStream = await response.Content.ReadAsStreamAsync(ct))
        {
            await using (FileStream fileStream = new(partPath, modalitaScrittura, FileAccess.Write,
                FileShare.None, BufferSize, useAsync: true))
            {
                byte[] buffer = new byte[BufferSize];
                long byteScritti = byteEsistenti;

                int letti;
                while ((letti = await httpStream.ReadAsync(buffer, ct)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, letti), ct);
                    byteScritti += letti;
                    // The callback receives the bytes written to this .part, including resumed
                    // ones, and the caller adds them to the global total.
                    onByteScaricati(byteScritti);
                }
            }
        }

        // Se l'utente ha cancellato, l'OperationCanceledException sale dal
        // ReadAsync sopra e il .part resta (utile il prossimo avvio).

        // ---- Verifica integrita' ----
        if (!string.Equals(await CalcolaSha256Async(partPath, ct), file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // A bad hash removes the .part, so the retry starts from scratch instead of resuming
            // corrupt data.
            File.Delete(partPath);
            return false;
        }

        if (File.Exists(localPath))
            File.Delete(localPath);

        // Verify first, then move: a file under its final name has always passed the hash check on
        // this path.
        File.Move(partPath, localPath);
        return true;
    }

    /// <summary>
    /// Verifica completa: ricalcola lo SHA-256 di ogni file del manifest e
    /// ritorna i path mancanti o non corrispondenti.
    /// </summary>
    public static async Task<IReadOnlyList<string>> VerificaIntegritaAsync(
        Manifest manifest,
        string cartellaClient,
        IProgress<Avanzamento> progress,
        CancellationToken ct)
    {
        var nonValidi = new List<string>();
        int indice = 0;

        foreach (ManifestFile f in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            indice++;

            string percorsoLocale = PercorsoLocale(cartellaClient, f.Path);

            // Progress here counts files, not bytes, because every file is read in full.
            progress.Report(new Avanzamento(f.Path, indice, manifest.Files.Count, 0, 0,
                (double)indice / manifest.Files.Count * 100, 0));

            if (!File.Exists(percorsoLocale))
            {
                nonValidi.Add(f.Path);
            }
            else if (!string.Equals(await CalcolaSha256Async(percorsoLocale, ct), f.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                nonValidi.Add(f.Path);
            }
        }

        return nonValidi;
    }

    private static async Task<string> CalcolaSha256Async(string percorso, CancellationToken ct)
    {
        await using var stream = new FileStream(percorso, FileMode.Open, FileAccess.Read,
            FileShare.Read, BufferSize, useAsync: true);
        byte[] hash = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    // -------- Helpers --------

    internal static string PercorsoLocale(string cartellaClient, string pathManifest)
    {
        // An empty folder is resolved from the current directory.
        string baseCompleta = Path.GetFullPath(string.IsNullOrEmpty(cartellaClient) ? "." : cartellaClient);
        string percorso = Path.GetFullPath(Path.Combine(baseCompleta,
            pathManifest.Replace('/', Path.DirectorySeparatorChar)));
        string prefisso = Path.EndsInDirectorySeparator(baseCompleta)
            ? baseCompleta
            : baseCompleta + Path.DirectorySeparatorChar;

        // Rejects manifest paths that escape the client folder, for example "../x" or absolute
        // paths, after normalization with GetFullPath.
        if (!percorso.StartsWith(prefisso, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Percorso del manifest fuori dalla cartella del client: " + pathManifest);

        return percorso;
    }

    /// <summary>
    /// Costruisce per ogni segmento il segmento escapato di URL. Mantiene il
    /// shape interno del manifest (con '/' al posto di '\'), ed evita il
    /// percent-encoding del '/' separatore.
    /// </summary>
    private static string CostruisciUrl(string baseUrl, string pathManifest)
    {
        // Each segment is escaped separately: "a b/c.dat" becomes "a%20b/c.dat", and the separator
        // stays '/'.
        return baseUrl + string.Join("/",
            pathManifest.Split('/').Select(Uri.EscapeDataString));
    }
}
