namespace Dalvaro.Launcher;

/// <summary>
/// Configurazione locale del launcher: dove e' installato il client sulla
/// macchina dell'utente.
/// </summary>
public sealed class LauncherConfig
{
    /// <summary>
    /// Empty by default.
    /// </summary>
    public string InstallPath { get; set; } = "";
}
