/*
 * Tests the launcher self-update checks. One test calls EDisponibileAggiornamento on manifests
 * with a given LauncherVersion and reads back the parsed version. The other runs
 * ProvaAggiornaAsync against a local ServerFile, using the Dati and Sha helpers from
 * DownloaderTests.
 */
using Xunit;
using static Dalvaro.Launcher.Tests.DownloaderTests;

namespace Dalvaro.Launcher.Tests;

public sealed class AutoAggiornamentoTests
{
    [Fact]
    public void EDisponibileAggiornamento_SoloUnaVersioneRemotaMaggiore()
    {
        Assert.True(AutoAggiornamento.EDisponibileAggiornamento(new Manifest { LauncherVersion = "99.0.1" }, out Version remota));
        Assert.Equal(new Version(99, 0, 1), remota);

        // Compares against the test assembly's own version, so an equal remote version must not
        // count as an update.
        string locale = typeof(AutoAggiornamento).Assembly.GetName().Version!.ToString();
        // Equal, lower, unparseable and empty versions must all report no update.
        foreach (string versione in new[] { locale, "0.9.9", "1.x", "" })
            Assert.False(AutoAggiornamento.EDisponibileAggiornamento(new Manifest { LauncherVersion = versione }, out _), versione);
    }

    [Fact]
    public async Task ProvaAggiornaAsync_SenzaUrlOHashOConHashSbagliatoNonTieneNulla()
    {
        await using ServerFile server = await ServerFile.AvviaAsync();
        byte[] nuovo = Dati(100);
        server.Scrivi("nuovo.exe", nuovo);
        string url = server.Indirizzo + "/nuovo.exe";

        Assert.NotNull(await AutoAggiornamento.ProvaAggiornaAsync(new Manifest { LauncherUrl = url }, CancellationToken.None));
        Assert.NotNull(await AutoAggiornamento.ProvaAggiornaAsync(new Manifest { LauncherSha256 = Sha(nuovo) }, CancellationToken.None));
        // Without both a URL and a hash, no download is even attempted.
        Assert.Empty(server.Richieste);

        // The hash comes from a different random buffer, so it never matches the served bytes.
        string? messaggio = await AutoAggiornamento.ProvaAggiornaAsync(
            new Manifest { LauncherUrl = url, LauncherSha256 = Sha(Dati(100)) }, CancellationToken.None);

        Assert.Contains("per sicurezza", messaggio);
        Assert.Single(server.Richieste);
        // The rejected download must leave no "*.new.exe" file beside the running test executable.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(Environment.ProcessPath)!, "*.new.exe"));
    }
}
