using System.Windows;

namespace Dalvaro.Launcher;

public partial class App : Application
{
    /// <summary>
    /// Startup has two exclusive paths: the finalize mode, which swaps the executables and exits,
    /// and the normal path, which opens the main window.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Modalita' "finalizzazione aggiornamento": avviato dal nuovo .exe per
        // completare lo scambio dei file dopo la chiusura di questo processo.
        // Vedi AutoAggiornamento.cs.
        if (e.Args.Length == 3 &&
            e.Args[0].Equals("--finalize-update", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(e.Args[2], out int pidVecchio))
        {
            AutoAggiornamento.Finalizza(e.Args[1], pidVecchio);
            // Shut down explicitly: no window has been opened, so nothing else would end this
            // process.
            Shutdown();
            return;
        }

        MainWindow mw = new();
        MainWindow = mw;
        mw.Show();
    }
}
