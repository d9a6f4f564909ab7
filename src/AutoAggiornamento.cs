using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;

namespace Dalvaro.Launcher;

/// <summary>
/// Aggiornamento automatico del launcher.
///
/// Strategia: scaricare il nuovo .exe accanto a quello attuale → verificare
/// l'hash SHA-256 (causa di tutte le cautele: un .exe scaricato esegue codice
/// arbitrario con i privilegi dell'utente cha lo lancia) → avviarlo con
/// "--finalize-update". Un .exe Windows in esecuzione può essere rinominato ma
/// non sovrascritto, quindi il nuovo processo:
///   1. aspetta che il vecchio esca;
///   2. rinomina il vecchio in "&lt;nome&gt;.bak";
///   3. rinomina se stesso col nome del vecchio, cancella il .bak e rilancia
///      il launcher aggiornato.
/// Se lo scambio fallisce, il .bak viene ripristinato.
///
/// Si ferma se: manifest privo di URL/hash, download fallito, hash non coincide
/// (file non viene tenuto), rinomina impossibile. In ogni caso l'utente continua
/// ad avere un launcher funzionante: l'aggiornamento e' un'ottimizzazione, non
/// un prerequisito.
/// </summary>
public static class AutoAggiornamento
{
    /// <summary>
    /// Kept separate from the Downloader client, so this one keeps the default timeout and
    /// automatic decompression settings.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Confronta la versione remota col launcher in esecuzione. Per evitare
    /// downgrade accidentali (es. manifest rotto a 0.0.0) accetta solo un
    /// remoto STRETTAMENTE maggiore del locale.
    /// </summary>
    public static bool EDisponibileAggiornamento(Manifest manifest, out Version versioneRemota)
    {
        // Set before the early returns, so callers always get a non-null version even when the
        // result is false.
        versioneRemota = new Version(0, 0, 0, 0);

        if (string.IsNullOrWhiteSpace(manifest.LauncherVersion))
            return false;

        if (!Version.TryParse(manifest.LauncherVersion, out Version? remoto))
            return false;

        versioneRemota = remoto;

        Version locale = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
        // Version compares components in order: 1.2.10 is greater than 1.2.9, and 1.2 is less than
        // 1.2.0.
        return remoto > locale;
    }

    /// <summary>
    /// Scarica, verifica e avvia il nuovo launcher in modalita' finalizzazione.
    /// In caso di problemi ritorna un messaggio: l'utente potra' comunque
    /// continuare a usare la versione attuale, e ritentare al prossimo avvio.
    /// Ritorna null se tutto ok (in quel caso il nuovo launcher e' gia' stato avviato).
    /// </summary>
    public static async Task<string?> ProvaAggiornaAsync(Manifest manifest, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(manifest.LauncherUrl) ||
            string.IsNullOrWhiteSpace(manifest.LauncherSha256))
        {
            return "Il manifest non specifica dove scaricare il nuovo launcher.";
        }

        string? percorsoAttuale = Environment.ProcessPath
                                  ?? Process.GetCurrentProcess().MainModule?.FileName;
        if (percorsoAttuale is null)
            return "Impossibile determinare il percorso dell'eseguibile corrente.";

        string cartella = Path.GetDirectoryName(percorsoAttuale)!;
        // The name is fixed, so a leftover from a failed attempt is overwritten by FileMode.Create
        // on the next download.
        string percorsoNuovo = Path.Combine(cartella, "Dalvaro.Launcher.new.exe");

        try
        {
            // ResponseHeadersRead streams the body straight to disk, so the whole executable is
            // not buffered in memory.
            using (HttpResponseMessage response = await Http.GetAsync(manifest.LauncherUrl, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                await using Stream http = await response.Content.ReadAsStreamAsync(ct);
                await using FileStream file = new(percorsoNuovo, FileMode.Create, FileAccess.Write, FileShare.None);
                await http.CopyToAsync(file, ct);
            }

            // Riapriamo in lettura per calcolare l'hash con stream condiviso.
            string hash;
            // The write stream is already closed here, so the hash is computed over exactly the
            // bytes that reached the disk.
            await using (FileStream file = new(percorsoNuovo, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] digest = await SHA256.HashDataAsync(file, ct);
                hash = Convert.ToHexString(digest).ToLowerInvariant();
            }

            // The comparison ignores case, so the manifest may give the hash in upper- or
            // lower-case hex.
            if (!string.Equals(hash, manifest.LauncherSha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(percorsoNuovo);
                return "Il file scaricato non corrisponde all'hash dichiarato nel manifest: " +
                       "aggiornamento annullato per sicurezza.";
            }

            // Rilancio con flag: il nuovo .exe terminera' la fase di scambio.
            // ArgumentList: il percorso contiene spazi, niente virgolette-a-mano.
            Process.Start(new ProcessStartInfo
            {
                FileName = percorsoNuovo,
                WorkingDirectory = cartella,
                UseShellExecute = true,
                ArgumentList =
                {
                    "--finalize-update",
                    percorsoAttuale,
                    Environment.ProcessId.ToString(),
                },
            });

            // Once the new process has started, the caller must close this one: Finalizza waits up
            // to 30 s for this PID before renaming.
            return null;
        }
        catch (Exception ex)
        {
            if (File.Exists(percorsoNuovo))
            {
                // Cleanup errors are swallowed so the message returned is the original failure,
                // not the delete error.
                try { File.Delete(percorsoNuovo); } catch { }
            }
            return "Aggiornamento fallito: " + ex.Message;
        }
    }

    /// <summary>
    /// Modalita' "finalizzazione": eseguita dal nuovo processo subito dopo il
    /// download/verifica. Aspetta che il vecchio esca, poi scambia i file e
    /// riavvia il launcher aggiornato.
    /// </summary>
    public static void Finalizza(string percorsoVecchio, int pidVecchio)
    {
        try
        {
            // Aspetta la chiusura del processo chiamante (max 30 s, poi comunque
            // proviamo a fare la rinomina: se e' ancora preso, sara' un errore
            // gestito qui sotto).
            try
            {
                Process p = Process.GetProcessById(pidVecchio);
                // A timeout is not treated as an error; if the file is still locked, the rename
                // loop below reports it.
                p.WaitForExit(30_000);
            }
            catch (ArgumentException)
            {
                // PID gia' uscito: ottimo, si procede subito.
            }

            // In this mode the running executable is the downloaded .new.exe, which is why its own
            // path is the source of the move.
            string? percorsoNuovo = Environment.ProcessPath
                                    ?? Process.GetCurrentProcess().MainModule?.FileName;
            if (percorsoNuovo is null)
            {
                MostraErrore("Impossibile determinare il percorso del nuovo launcher.", percorsoVecchio);
                return;
            }

            // The backup sits beside the old executable, for example Dalvaro.Launcher.exe becomes
            // Dalvaro.Launcher.exe.bak.
            string percorsoBackup = percorsoVecchio + ".bak";

            // Elimineremo il backup vecchio (se per qualche motivo restato).
            if (File.Exists(percorsoBackup))
                File.Delete(percorsoBackup);

            // Sequenza critica: vecchio -> .bak, nuovo -> percorsoVecchio.
            // Se la mossa della nuova fallisce, ripristino il .bak (cosi' il
            // launcher resta funzionante, anche se non aggiornato).
            Exception? errore = null;
            // Up to 10 attempts, 500 ms apart, for about 5 s in all, to cover handles the old
            // process may release late.
            for (int tentativo = 0; tentativo < 10; tentativo++)
            {
                try
                {
                    // If the first move succeeded on an earlier attempt, the old file is already
                    // in .bak and must not be moved again.
                    if (!File.Exists(percorsoBackup))
                        File.Move(percorsoVecchio, percorsoBackup);

                    File.Move(percorsoNuovo, percorsoVecchio);
                    // Reset on success, so an error from an earlier attempt does not trigger the
                    // restore below.
                    errore = null;
                    break;
                }
                catch (Exception ex)
                {
                    errore = ex;
                    Thread.Sleep(500);
                }
            }

            if (errore is not null)
            {
                // Restore only when the original path is empty. If the new file had already been
                // moved there, the .bak is left alone.
                if (!File.Exists(percorsoVecchio) && File.Exists(percorsoBackup))
                    File.Move(percorsoBackup, percorsoVecchio);

                MostraErrore(errore.Message, percorsoVecchio);
                return;
            }

            // The backup is deleted only after the swap has succeeded, so at every point at least
            // one working executable exists.
            if (File.Exists(percorsoBackup))
                File.Delete(percorsoBackup);

            Process.Start(new ProcessStartInfo
            {
                FileName = percorsoVecchio,
                WorkingDirectory = Path.GetDirectoryName(percorsoVecchio)!,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            MostraErrore(ex.Message, percorsoVecchio);
        }
    }

    /// <summary>
    /// Shows the error and then tries to relaunch whatever is now at the original path, so the user
    /// is not left without a launcher.
    /// </summary>
    private static void MostraErrore(string dettaglio, string percorsoVecchio)
    {
        MessageBox.Show(
            "Aggiornamento fallito: " + dettaglio + "\n\n" +
            "Il launcher precedente e' stato mantenuto dove possibile. " +
            "Riprova piu' tardi, oppure scarica il launcher manualmente dal sito di Dalvaro.",
            "Aggiornamento Dalvaro Launcher",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);

        if (File.Exists(percorsoVecchio))
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = percorsoVecchio,
                    WorkingDirectory = Path.GetDirectoryName(percorsoVecchio)!,
                    UseShellExecute = true,
                });
            }
            catch
            {
                // niente altro da fare: il processo termina silenziosamente.
            }
        }
    }
}
