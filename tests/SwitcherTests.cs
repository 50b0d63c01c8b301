/*
 * These tests run the switcher as a separate process for each user and check both its command-line
 * flags and its numbered menu. They cover the help text, remembering the game folder, and writing
 * backend.txt from a preset or a custom URL.
 */
namespace Prospect.Client.Config.Tests;

public class SwitcherTests
{
    [Fact]
    public void HelpListsThePresets()
    {
        using var u = new User();
        var (code, output) = u.Run("", "--help");
        Assert.Equal(0, code);
        Assert.Contains("Cibles : prod, preprod, ou une URL", output);
    }

    [Fact]
    public void CliRemembersTheFolderAndWritesTheTarget()
    {
        using var u = new User();
        var backend = Path.Combine(u.Game, "backend.txt");
        // No folder has been remembered yet, so --set fails with code 1.
        Assert.Equal(1, u.Run("", "--set", "prod").Code);
        Assert.Equal(0, u.Run("", "--folder", u.Game).Code);
        Assert.Equal(0, u.Run("", "--set", "preprod").Code);
        // The preprod preset becomes its full URL in backend.txt.
        Assert.Equal("https://preprod.example:8444", File.ReadAllText(backend));
        Assert.Equal(0, u.Run("", "--set", "https://mon-serveur:8443").Code);
        Assert.Equal("https://mon-serveur:8443", File.ReadAllText(backend));
        // A target that is neither a preset nor a URL is rejected.
        var (code, output) = u.Run("", "--set", "bogus");
        Assert.Equal(1, code);
        Assert.Contains("Cible inconnue", output);
    }

    [Fact]
    public void MenuSetsTheFolderAndWritesPresetsAndCustomServers()
    {
        using var u = new User();
        // The input is a bad folder, then the real folder, then option 3, then option 4 with a
        // URL, then "abc" as an invalid choice, then 0 to quit.
        var (code, output) = u.Run($"1\n{u.Game}/absent\n1\n{u.Game}\n3\n4\nhttps://mon-serveur:8443\nabc\n0\n");
        Assert.Equal(0, code);
        Assert.Contains("⚠ Dossier introuvable.", output);
        Assert.Contains(u.Game, u.Settings);
        Assert.Contains("backend.txt    : https://preprod.example:8444  [PREPROD]", output);
        Assert.Equal("https://mon-serveur:8443", File.ReadAllText(Path.Combine(u.Game, "backend.txt")));
        Assert.Contains("Choix invalide.", output);
    }

    [Fact]
    public void LaunchOnLinuxPrintsTheSteamCommand()
    {
        using var u = new User();
        // On Linux, option 6 prints the Steam launch command.
        Assert.Contains("steam steam://rungameid/868270", u.Run("6\n0\n").Output);
    }
}
