using System.IO;
using System.Net.Http;
using System.Net.Http.Json;

namespace Dalvaro.Launcher;

/// <summary>
/// Manifest remoto: da dove scaricare i file del client, con dimensione e SHA-256 di ognuno,
/// e quale versione del launcher e' pubblicata. Nel JSON i nomi dei membri sono in camelCase.
/// </summary>
public sealed class Manifest
{
    private static readonly HttpClient Http = new();

    /// <summary>
    /// URL a cui si aggiunge il path di ogni file.
    /// </summary>
    public string BaseUrl { get; init; } = "";

    public List<ManifestFile> Files { get; init; } = new();

    /// <summary>
    /// Vuoti se il manifest non pubblica un nuovo launcher.
    /// </summary>
    public string LauncherVersion { get; init; } = "";
    public string LauncherUrl { get; init; } = "";
    public string LauncherSha256 { get; init; } = "";

    /// <summary>
    /// Scarica e legge il manifest. Errori di rete e JSON non valido salgono come eccezioni.
    /// </summary>
    public static async Task<Manifest> ScaricaAsync(string url, CancellationToken ct)
    {
        // GetFromJsonAsync usa le impostazioni web di System.Text.Json (camelCase).
        return await Http.GetFromJsonAsync<Manifest>(url, ct)
               ?? throw new InvalidDataException("Il manifest e' vuoto: " + url);
    }
}

/// <summary>
/// Un file del client: path relativo con separatori '/', dimensione in byte, SHA-256 in esadecimale.
/// </summary>
public sealed class ManifestFile
{
    public string Path { get; init; } = "";
    public long Size { get; init; }
    public string Sha256 { get; init; } = "";
}
