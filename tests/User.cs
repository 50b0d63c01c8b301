using System.Diagnostics;

namespace Prospect.Client.Config.Tests;

/// <summary>Un nouvel utilisateur : son propre HOME (avec ~/.config) et TMPDIR, le programme lancé comme il le lance.</summary>
internal sealed class User : IDisposable
{
    public string Home { get; } = Directory.CreateTempSubdirectory("pss-").FullName;
    public string Game => Path.Combine(Home, "game");
    public string Settings => File.ReadAllText(Path.Combine(Home, ".config", "ProspectSwitcher", "settings.json"));

    public User()
    {
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
        Directory.CreateDirectory(Path.Combine(Home, "tmp"));
        Directory.CreateDirectory(Game);
    }

    /// <summary>`dotnet ProspectServerSwitcher.dll args`, <paramref name="input"/> en entrée ; rend le code de sortie et stdout + stderr.</summary>
    public (int Code, string Output) Run(string input, params string[] args)
    {
        var si = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        si.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ProspectServerSwitcher.dll"));
        foreach (var arg in args) si.ArgumentList.Add(arg);
        si.Environment["HOME"] = Home;
        si.Environment["TMPDIR"] = Path.Combine(Home, "tmp");
        si.Environment.Remove("XDG_CONFIG_HOME");
        using var p = Process.Start(si)!;
        p.StandardInput.Write(input);
        p.StandardInput.Close();
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd() + err.Result;
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    public void Dispose() => Directory.Delete(Home, true);
}
