using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace Dalvaro.Launcher;

/// <summary>
/// Finestra principale: legge "launcher.json", scarica il manifest, prova l'aggiornamento del
/// launcher, poi sincronizza o verifica la cartella del client su richiesta.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly string PercorsoConfig = Path.Combine(AppContext.BaseDirectory, "launcher.json");

    /// <summary>
    /// Stessi nomi camelCase del manifest.
    /// </summary>
    private static readonly JsonSerializerOptions OpzioniJson = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private LauncherConfig _config = new();

    /// <summary>
    /// Null finche' il manifest non e' stato letto (o se non e' disponibile).
    /// </summary>
    private Manifest? _manifest;

    /// <summary>
    /// Non null mentre un sync o una verifica sono in corso.
    /// </summary>
    private CancellationTokenSource? _cts;

    public MainWindow()
    {
        InitializeComponent();
    }

    private async void Finestra_Loaded(object sender, RoutedEventArgs e)
    {
        Manifest manifest;
        try
        {
            // Nessun file: restano i valori di default.
            if (File.Exists(PercorsoConfig))
                _config = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(PercorsoConfig), OpzioniJson) ?? new();
            CasellaCartella.Text = _config.InstallPath;

            if (string.IsNullOrWhiteSpace(_config.ManifestUrl))
            {
                Stato.Text = "Nessun manifestUrl in " + PercorsoConfig + ".";
                return;
            }

            Stato.Text = "Scarico il manifest...";
            manifest = await Manifest.ScaricaAsync(_config.ManifestUrl, CancellationToken.None);
        }
        catch (Exception ex)
        {
            Stato.Text = "Manifest non disponibile: " + ex.Message;
            return;
        }

        string messaggio = "Pronto.";
        if (AutoAggiornamento.EDisponibileAggiornamento(manifest, out Version versioneRemota))
        {
            Stato.Text = $"Aggiornamento del launcher alla versione {versioneRemota}...";
            string? errore = await AutoAggiornamento.ProvaAggiornaAsync(manifest, CancellationToken.None);
            if (errore is null)
            {
                // Il nuovo launcher e' partito e aspetta che questo processo esca.
                Close();
                return;
            }
            messaggio = errore + " Si continua con la versione attuale.";
        }

        _manifest = manifest;
        Stato.Text = messaggio;
    }

    private async void Aggiorna_Click(object sender, RoutedEventArgs e)
    {
        await EseguiAsync(async (manifest, cartella, progresso, ct) =>
            Descrivi(await Downloader.SincronizzaAsync(manifest, cartella, progresso, ct)));
    }

    /// <summary>
    /// Il pass sulle dimensioni del sync non vede un file corrotto della dimensione giusta:
    /// i file non validi vengono cancellati e poi riscaricati.
    /// </summary>
    private async void Verifica_Click(object sender, RoutedEventArgs e)
    {
        await EseguiAsync(async (manifest, cartella, progresso, ct) =>
        {
            IReadOnlyList<string> nonValidi = await Downloader.VerificaIntegritaAsync(manifest, cartella, progresso, ct);
            foreach (string path in nonValidi)
                File.Delete(Downloader.PercorsoLocale(cartella, path));

            return $"File non validi: {nonValidi.Count}. " +
                   Descrivi(await Downloader.SincronizzaAsync(manifest, cartella, progresso, ct));
        });
    }

    private void Annulla_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private void Finestra_Closing(object? sender, CancelEventArgs e) => _cts?.Cancel();

    /// <summary>
    /// Lancia un sync o una verifica sulla cartella scritta dall'utente, salvandola se e' nuova,
    /// e mostra nella riga di stato l'avanzamento e poi il risultato.
    /// </summary>
    private async Task EseguiAsync(
        Func<Manifest, string, IProgress<Avanzamento>, CancellationToken, Task<string>> lavoro)
    {
        string cartella = CasellaCartella.Text.Trim();
        if (_manifest is null)
        {
            Stato.Text = "Manifest non disponibile: riavvia il launcher.";
            return;
        }
        if (cartella.Length == 0)
        {
            Stato.Text = "Scegli la cartella del client.";
            return;
        }

        var progresso = new Progress<Avanzamento>(a =>
        {
            Barra.Value = a.PercentualeComplessiva;
            // Progress<T> mette i report in coda al dispatcher: uno che arriva dopo la fine
            // del lavoro non copre il risultato.
            if (_cts is not null)
                Stato.Text = $"{a.FileCorrente} ({a.IndiceFile}/{a.TotaleFile}) {a.VelocitaBytesAlSecondo / (1024 * 1024):F1} MB/s";
        });

        // Un solo lavoro alla volta: i bottoni tornano attivi alla fine.
        BottoneAggiorna.IsEnabled = BottoneVerifica.IsEnabled = false;
        _cts = new CancellationTokenSource();
        try
        {
            if (cartella != _config.InstallPath)
            {
                _config.InstallPath = cartella;
                File.WriteAllText(PercorsoConfig, JsonSerializer.Serialize(_config, OpzioniJson));
            }

            string risultato = await lavoro(_manifest, cartella, progresso, _cts.Token);
            Stato.Text = risultato;
        }
        catch (OperationCanceledException)
        {
            Stato.Text = "Annullato: i download parziali restano per il prossimo avvio.";
        }
        catch (Exception ex)
        {
            Stato.Text = "Errore: " + ex.Message;
        }
        finally
        {
            _cts.Dispose();
            _cts = null;
            BottoneAggiorna.IsEnabled = BottoneVerifica.IsEnabled = true;
        }
    }

    private static string Descrivi(RisultatoSincronizzazione r)
    {
        string testo = $"Scaricati: {r.FileScaricati}, gia' validi: {r.FileGiaValidi}, falliti: {r.FileFalliti.Count}.";
        return r.FileFalliti.Count == 0 ? testo : testo + "\n" + string.Join("\n", r.FileFalliti);
    }
}
