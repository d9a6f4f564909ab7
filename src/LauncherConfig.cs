namespace Dalvaro.Launcher;

/// <summary>
/// Configurazione locale del launcher: dove e' installato il client sulla
/// macchina dell'utente e da dove si scarica il manifest. Letta da
/// "launcher.json" accanto all'eseguibile (vedi MainWindow).
/// </summary>
public sealed class LauncherConfig
{
    /// <summary>
    /// Empty by default.
    /// </summary>
    public string InstallPath { get; set; } = "";

    /// <summary>
    /// URL del manifest JSON. Empty by default.
    /// </summary>
    public string ManifestUrl { get; set; } = "";
}
