/*
 * Picks which backend URL the game's loader will use by writing it to backend.txt in a remembered
 * game folder, and helps trust that backend's TLS certificate. Main loads the JSON settings, then
 * runs either the interactive menu or the command-line parser; both choose a URL and hand it to
 * WriteBackend, which needs the game folder held in the shared _settings object. Certificate
 * import first tries to fetch the certificate from the host named in backend.txt and otherwise
 * falls back to a local file. It then adds the certificate to the Windows user root store or,
 * elsewhere, to a Proton prefix registry through wine. Each settings change is saved at once by
 * SaveSettings.
 */
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Prospect.Client.Config;

/// <summary>
/// Sélecteur de serveur The Cycle : écrit le backend retenu dans
/// <c>backend.txt</c> (dossier du jeu), lu par le loader au démarrage.
/// Multi-OS : Windows (store de certificats natif) et Linux/SteamOS (registre du préfixe
/// Proton via `wine`).
///
/// Usage :
///   ProspectServerSwitcher                 menu interactif
///   ProspectServerSwitcher --folder &lt;chemin Win64&gt;    définit le dossier du jeu
///   ProspectServerSwitcher --set &lt;cible&gt;              prod | preprod | &lt;url https&gt;
/// </summary>
internal static class Program
{
    /// <summary>
    /// Only LaunchGame uses this, to build the Steam launch URI when not on Windows.
    /// </summary>
    private const string AppId = "868270";
    /// <summary>
    /// The path is recomputed on each access under the per-user application data folder;
    /// LoadSettings and SaveSettings both read it.
    /// </summary>
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ProspectSwitcher", "settings.json");

    /// <summary>
    /// key is matched case-insensitively by ResolveTarget, label is shown in the menu, and url is
    /// the exact text written to backend.txt and compared by ReadCurrentBackend; the array order
    /// sets menu numbers starting at 2.
    /// </summary>
    private static readonly (string key, string label, string url)[] Presets =
    [
        ("prod",    "PROD",    "https://prod.example:8443"),
        ("preprod", "PREPROD", "https://preprod.example:8444"),
    ];

    /// <summary>
    /// Process-wide state: LoadSettings replaces it, while RunCli, SetFolder and SelectPrefix
    /// change it and then persist it.
    /// </summary>
    private static Settings _settings = new();

    private static int Main(string[] args)
    {
        // Any failure to switch the console to UTF-8 is ignored so startup continues.
        try { Console.OutputEncoding = Encoding.UTF8; } catch { }
        LoadSettings();
        // Any argument at all, even an unknown one, selects the command-line path instead of the
        // menu.
        if (args.Length == 0) return MenuLoop();
        return RunCli(args);
    }

    private static int RunCli(string[] args)
    {
        string? folder = null, set = null;
        // Unknown arguments are skipped, a flag with no following value is ignored because of the
        // when guards, and a repeated flag overwrites the earlier value.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--folder" when i + 1 < args.Length: folder = args[++i]; break;
                case "--set" when i + 1 < args.Length: set = args[++i]; break;
                case "-h" or "--help":
                    PrintCliHelp();
                    return 0;
            }
        }
        // Unlike SetFolder, this stores the folder without checking that it exists; WriteBackend's
        // EnsureFolder later refuses a missing folder.
        if (folder != null) { _settings.GameFolder = folder; SaveSettings(); }
        // With --folder alone the exit code is 0 after the help text; with neither flag it is 1.
        if (set == null) { PrintCliHelp(); return folder == null ? 1 : 0; }
        var target = ResolveTarget(set);
        if (target == null) { Console.Error.WriteLine("Cible inconnue : " + set); return 1; }
        return WriteBackend(target) ? 0 : 1;
    }

    private static void PrintCliHelp()
    {
        Console.WriteLine("ProspectServerSwitcher — sélecteur de serveur The Cycle (multi-OS)");
        Console.WriteLine();
        Console.WriteLine("  (sans argument)            menu interactif");
        Console.WriteLine("  --folder <chemin Win64>    définit le dossier du jeu (mémorisé)");
        Console.WriteLine("  --set <cible>              écrit backend.txt");
        Console.WriteLine();
        Console.WriteLine("Cibles : " + string.Join(", ", Presets.Select(p => p.key)) + ", ou une URL https://…");
        Console.WriteLine("Ex : ProspectServerSwitcher --folder \"…/Prospect/Binaries/Win64\" --set preprod");
    }

    private static string? ResolveTarget(string t)
    {
        foreach (var p in Presets)
            if (string.Equals(p.key, t, StringComparison.OrdinalIgnoreCase)) return p.url;
        return t.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? t : null;
    }

    /// <summary>
    /// Menu numbers are derived from Presets.Length: with two presets, 2 and 3 pick them, 4 is
    /// custom, 5 is certificate import and 6 launches.
    /// </summary>
    private static int MenuLoop()
    {
        while (true)
        {
            Console.WriteLine();
            Console.WriteLine("=== The Cycle — Sélecteur de serveur ===");
            Console.WriteLine("Dossier du jeu : " + (string.IsNullOrEmpty(_settings.GameFolder) ? "(non défini)" : _settings.GameFolder));
            Console.WriteLine("backend.txt    : " + ReadCurrentBackend());
            Console.WriteLine();
            Console.WriteLine("  1) Définir le dossier du jeu (Win64)");
            for (int i = 0; i < Presets.Length; i++)
                Console.WriteLine($"  {i + 2}) {Presets[i].label,-24} {Presets[i].url}");
            int custom = Presets.Length + 2, cert = custom + 1, launch = cert + 1;
            Console.WriteLine($"  {custom}) Serveur personnalisé…");
            Console.WriteLine($"  {cert}) Importer un certificat…");
            Console.WriteLine($"  {launch}) Lancer le jeu");
            Console.WriteLine("  0) Quitter");
            Console.Write("> ");
            var a = Console.ReadLine()?.Trim();
            // ReadLine returns null once input ends, and treating that as quit keeps the loop from
            // spinning forever.
            if (a == null || a == "0") return 0;
            if (!int.TryParse(a, out int c)) { Console.WriteLine("Choix invalide."); continue; }
            if (c == 1) { SetFolder(); continue; }
            // Subtracting 2 maps menu number 2 to Presets[0].
            if (c >= 2 && c < custom) { WriteBackend(Presets[c - 2].url); continue; }
            if (c == custom) { SetCustom(); continue; }
            if (c == cert) { ImportCert(); continue; }
            if (c == launch) { LaunchGame(); continue; }
            Console.WriteLine("Choix invalide.");
        }
    }

    private static void SetFolder()
    {
        Console.Write("Chemin du dossier Win64 : ");
        // Surrounding quotes are stripped so pasted quoted paths work.
        var p = Console.ReadLine()?.Trim().Trim('"');
        if (string.IsNullOrEmpty(p)) return;
        if (!Directory.Exists(p)) { Console.WriteLine("⚠ Dossier introuvable."); return; }
        _settings.GameFolder = p;
        SaveSettings();
        Console.WriteLine("✔ Dossier mémorisé.");
    }

    private static void SetCustom()
    {
        Console.Write("URL du serveur (ex : https://mon-serveur:8443) : ");
        var u = Console.ReadLine()?.Trim();
        // Unlike ResolveTarget, this applies no scheme check: any non-blank text is written as the
        // backend.
        if (!string.IsNullOrWhiteSpace(u)) WriteBackend(u);
    }

    /// <summary>Écrit backend.txt dans le dossier du jeu.</summary>
    private static bool WriteBackend(string url)
    {
        // When no valid folder is set, this returns false before touching any file.
        if (!EnsureFolder(out var dir)) return false;
        try
        {
            // UTF8Encoding(false) writes no byte-order mark, so the file holds exactly the URL
            // bytes for the loader and for the exact comparison in ReadCurrentBackend.
            File.WriteAllText(Path.Combine(dir, "backend.txt"), url, new UTF8Encoding(false));
            Console.WriteLine("✔ backend.txt → " + url);
            Console.WriteLine("  (relance le jeu : backend.txt n'est lu qu'au démarrage du loader.)");
            return true;
        }
        catch (Exception e) { Console.WriteLine("✖ " + e.Message); return false; }
    }

    private static string ReadCurrentBackend()
    {
        // Builds only a display string for the menu; errors show up as bracketed text rather than
        // exceptions.
        if (string.IsNullOrEmpty(_settings.GameFolder)) return "(dossier non défini)";
        var bt = Path.Combine(_settings.GameFolder, "backend.txt");
        try
        {
            if (!File.Exists(bt)) return "(absent)";
            var line = File.ReadAllText(bt).Trim();
            // FirstOrDefault on a tuple array yields a default tuple with a null key when nothing
            // matches, which the next line checks before adding the label.
            var m = Presets.FirstOrDefault(p => p.url == line);
            return m.key != null ? line + "  [" + m.label.Trim() + "]" : line;
        }
        catch { return "(illisible)"; }
    }

    /// <summary>Récupère le certificat TLS de l'hôte du backend courant (empreinte à confirmer) ; sinon fichier local.</summary>
    private static void ImportCert()
    {
        X509Certificate2? cert = null;
        bool fetched = false;
        // The raw trimmed file content is used; if it is not a valid URI, the fetch fails and the
        // file prompt runs instead.
        var bUrl = ReadBackendUrl();
        // fetched is set inside the condition so that only certificates taken from the network
        // need the thumbprint confirmation below.
        if (bUrl != null && (fetched = TryFetchServerCert(bUrl, out cert))) { Console.WriteLine("Certificat récupéré depuis " + bUrl); }
        else
        {
            Console.Write("Chemin d'un certificat (.crt) : ");
            var p = Console.ReadLine()?.Trim().Trim('"');
            if (string.IsNullOrEmpty(p) || !File.Exists(p)) { Console.WriteLine("⚠ Annulé."); return; }
            try { cert = new X509Certificate2(p); }
            catch (Exception e) { Console.WriteLine("✖ " + e.Message); return; }
        }
        if (cert == null) { Console.WriteLine("⚠ Aucun certificat."); return; }
        Console.WriteLine("  empreinte : " + cert.Thumbprint);
        if (fetched)
        {
            Console.Write("Vérifie cette empreinte auprès de l'admin du serveur. L'importer comme autorité racine ? (o/N) : ");
            // Only "o", in either case, accepts; an empty answer or anything else cancels.
            if (!string.Equals(Console.ReadLine()?.Trim(), "o", StringComparison.OrdinalIgnoreCase)) { Console.WriteLine("⚠ Annulé."); return; }
        }

        // Every non-Windows system takes the Proton registry path.
        if (OperatingSystem.IsWindows()) { ImportCertWindows(cert); return; }
        ImportCertProton(cert);
    }

    private static string? ReadBackendUrl()
    {
        if (string.IsNullOrEmpty(_settings.GameFolder)) return null;
        var bt = Path.Combine(_settings.GameFolder, "backend.txt");
        // Returns null both when the file is missing and when it cannot be read.
        try { return File.Exists(bt) ? File.ReadAllText(bt).Trim() : null; } catch { return null; }
    }

    /// <summary>Ouvre une connexion TLS vers l'hôte du backend, sans validation (on ne fait que récupérer le cert du serveur).</summary>
    private static bool TryFetchServerCert(string url, out X509Certificate2? cert)
    {
        cert = null;
        try
        {
            var u = new Uri(url);
            using var tcp = new System.Net.Sockets.TcpClient();
            // Uri reports a non-positive port when none can be inferred, so 443 is used then.
            tcp.Connect(u.Host, u.Port <= 0 ? 443 : u.Port);
            X509Certificate2? captured = null;
            // The callback receives the server's leaf certificate during the handshake; rebuilding
            // it from exported bytes yields an object that stays usable after the stream is
            // disposed.
            using var ssl = new System.Net.Security.SslStream(tcp.GetStream(), false, (_, c, _, _) =>
            {
                if (c != null) captured = new X509Certificate2(c.Export(X509ContentType.Cert));
                return true; // accepte tout : on veut le cert, pas valider la chaîne
            });
            // The host name is passed as the target host; this handshake is what triggers the
            // callback.
            ssl.AuthenticateAsClient(u.Host);
            cert = captured;
            // Succeeds only when the handshake finished and a certificate was captured.
            return cert != null;
        }
        catch { return false; }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void ImportCertWindows(X509Certificate2 cert)
    {
        try
        {
            // Targets the current user's root store, so no machine-wide store is opened.
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            Console.WriteLine("✔ Certificat importé (Autorités racines de confiance, utilisateur).");
        }
        catch (Exception e) { Console.WriteLine("✖ Import : " + e.Message); }
    }

    /// <summary>
    /// Linux/Proton : les vérifications TLS utilisent crypt32 → le store racine du
    /// préfixe (HKLM\…\Root\Certificates). On construit l'entrée Blob en binaire
    /// (proptag_thumbprint + proptag_cert) et on l'importe via `reg import`,
    /// wineserver étant arrêté avant et après. Le jeu doit être fermé pendant l'import.
    /// </summary>
    private static void ImportCertProton(X509Certificate2 cert)
    {
        var wine = FindProtonWine();
        if (wine == null) { Console.WriteLine("⚠ Aucun wine Proton trouvé (Steam/Proton installé ?)."); return; }
        var prefix = SelectPrefix();
        if (prefix == null) return;

        var der = cert.RawData;
        var thumb = cert.GetCertHash(); // SHA1, 20 octets (clé de la valeur Blob)

        // Blob : proptag(thumbprint) + proptag(cert DER)
        byte[] blob;
        using (var ms = new MemoryStream())
        {
            // Each property is written as its id, a fixed 1 and the data length (all via
            // BitConverter, so machine byte order), then the data. Example: the 20-byte hash
            // becomes a 12-byte header plus 20 bytes, 32 in all.
            void Prop(uint id, byte[] data)
            {
                ms.Write(BitConverter.GetBytes(id));
                ms.Write(BitConverter.GetBytes(1u));
                ms.Write(BitConverter.GetBytes((uint)data.Length));
                ms.Write(data);
            }
            Prop(3u, thumb);   // CERT_HASH_PROP_ID
            Prop(32u, der);    // CERT_CERT_PROP_ID
            blob = ms.ToArray();
        }
        // Upper-case hex names the registry key and is also the text searched for in system.reg
        // afterwards.
        var thumbHex = Convert.ToHexString(thumb);
        // Two-digit lower-case bytes joined by commas match the hex: value syntax of a REGEDIT4
        // file.
        var blobHex = string.Join(",", blob.Select(b => b.ToString("x2")));
        // The same temp file name is reused and overwritten on each import.
        var reg = Path.Combine(Path.GetTempPath(), "prospect-cert.reg");
        File.WriteAllText(reg,
            "REGEDIT4\r\n\r\n" +
            "[HKEY_LOCAL_MACHINE\\Software\\Microsoft\\SystemCertificates\\Root\\Certificates\\" + thumbHex + "]\r\n" +
            "\"Blob\"=hex:" + blobHex + "\r\n");
        Console.WriteLine("⚠ Ferme complètement le jeu avant de continuer (sinon le registre ne sera pas pris en compte).");
        Console.Write("Appuie sur Entrée pour importer… ");
        Console.ReadLine();

        var wineserver = Path.Combine(Path.GetDirectoryName(wine)!, "wineserver");
        // Wine maps Z: to the Unix root, so /tmp/prospect-cert.reg becomes
        // Z:\tmp\prospect-cert.reg.
        var winPath = "Z:" + reg.Replace('/', '\\');
        RunWine(wineserver, ["-k"], prefix);
        RunWine(wine, ["reg", "import", winPath], prefix);
        // The second stop makes wineserver write the registry out to system.reg before the check
        // below reads it.
        RunWine(wineserver, ["-k"], prefix);

        // Vérification directe : le thumbprint doit apparaître dans system.reg
        var sys = Path.Combine(prefix, "system.reg");
        // The check only looks for the thumbprint text anywhere in system.reg, ignoring case.
        bool ok = File.Exists(sys) && File.ReadAllText(sys).Contains(thumbHex, StringComparison.OrdinalIgnoreCase);
        Console.WriteLine(ok
            ? "✔ Certificat importé dans le préfixe : " + prefix + "\n  Relance le jeu."
            : "✖ Import non confirmé — assure-toi que le jeu est fermé et réessaie.");
    }

    private static void RunWine(string exe, string[] args, string prefix)
    {
        try
        {
            var si = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in args) si.ArgumentList.Add(arg);
            // WINEPREFIX selects the chosen prefix, and WINEDEBUG=-all turns off wine's debug
            // channels.
            si.Environment["WINEPREFIX"] = prefix;
            si.Environment["WINEDEBUG"] = "-all";
            using var p = Process.Start(si);
            // Waits at most 20 seconds and then moves on; start or wait failures are printed, not
            // thrown.
            p?.WaitForExit(20000);
        }
        catch (Exception e) { Console.WriteLine("  (wine) " + e.Message); }
    }

    /// <summary>
    /// The first Steam root holding any Proton wine wins; within it, Experimental builds come
    /// first, then the most recently modified.
    /// </summary>
    private static string? FindProtonWine()
    {
        foreach (var root in SteamRoots())
        {
            var comp = Path.Combine(root, "steamapps", "common");
            if (!Directory.Exists(comp)) continue;
            var cand = Directory.GetDirectories(comp, "Proton*")
                .Select(d => Path.Combine(d, "files", "bin", "wine"))
                .Where(File.Exists)
                .OrderByDescending(w => w.Contains("Experimental"))  // on préfère Experimental
                .ThenByDescending(File.GetLastWriteTimeUtc)          // puis la version la plus récente
                .ToList();
            if (cand.Count > 0) return cand[0];
        }
        return null;
    }

    /// <summary>Préfixe du jeu : mémorisé, sinon choisi parmi les préfixes Proton trouvés (compatdata/*/pfx).</summary>
    private static string? SelectPrefix()
    {
        // A remembered prefix that still exists is returned without asking.
        if (!string.IsNullOrEmpty(_settings.WinePrefix) && Directory.Exists(_settings.WinePrefix))
            return _settings.WinePrefix;
        var prefixes = new List<string>();
        foreach (var root in SteamRoots())
        {
            var compat = Path.Combine(root, "steamapps", "compatdata");
            if (!Directory.Exists(compat)) continue;
            foreach (var d in Directory.GetDirectories(compat))
            {
                var pfx = Path.Combine(d, "pfx");
                if (File.Exists(Path.Combine(pfx, "system.reg"))) prefixes.Add(Path.GetFullPath(pfx));
            }
        }
        // plus récemment modifié en premier (best guess : c'est le préfixe que l'utilisateur joue actuellement)
        prefixes = prefixes.Distinct().OrderByDescending(p => File.GetLastWriteTimeUtc(Path.Combine(p, "system.reg"))).ToList();
        if (prefixes.Count == 0) { Console.WriteLine("⚠ Aucun préfixe Proton trouvé."); return null; }
        Console.WriteLine("Préfixes Proton détectés (le plus récemment utilisé en premier = sûrement ton jeu) :");
        for (int i = 0; i < prefixes.Count; i++) Console.WriteLine($"  {i + 1}) {prefixes[i]}");
        Console.Write("Numéro du préfixe (Entrée = 1) : ");
        var a = Console.ReadLine()?.Trim();
        // Example: empty input gives index 0, "2" gives 1, and non-numeric input gives -1, which
        // the next line rejects.
        int pick = string.IsNullOrEmpty(a) ? 0 : int.TryParse(a, out int v) ? v - 1 : -1;
        if (pick < 0 || pick >= prefixes.Count) { Console.WriteLine("⚠ Choix invalide."); return null; }
        _settings.WinePrefix = prefixes[pick];
        SaveSettings();
        return _settings.WinePrefix;
    }

    /// <summary>Racines possibles de l'install Steam.</summary>
    private static IEnumerable<string> SteamRoots()
    {
        // These are Linux Steam locations, used only by the Proton helpers.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        yield return Path.Combine(home, ".steam", "steam");
        yield return Path.Combine(home, ".local", "share", "Steam");
    }

    private static void LaunchGame()
    {
        if (OperatingSystem.IsWindows())
        {
            // On Windows the loader executable is started from the game folder with that folder as
            // its working directory.
            if (!EnsureFolder(out var dir)) return;
            var exe = Path.Combine(dir, "Prospect.Client.Loader.exe");
            if (!File.Exists(exe)) { Console.WriteLine("⚠ Prospect.Client.Loader.exe introuvable dans le dossier."); return; }
            try { Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = dir, UseShellExecute = true }); Console.WriteLine("▶ Jeu lancé."); }
            catch (Exception e) { Console.WriteLine("✖ " + e.Message); }
            return;
        }
        Console.WriteLine("Sous Linux/Proton, lance via Steam (le loader doit tourner dans le préfixe Proton) :");
        Console.WriteLine("  steam steam://rungameid/" + AppId);
    }

    private static bool EnsureFolder(out string dir)
    {
        // dir is assigned even when false is returned; callers only use it after a true result.
        dir = _settings.GameFolder;
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
        {
            Console.WriteLine("⚠ Définis d'abord le dossier du jeu (option 1).");
            return false;
        }
        return true;
    }

    private static void LoadSettings()
    {
        // A missing file keeps the defaults, and invalid JSON or a literal null also falls back to
        // new defaults.
        try { if (File.Exists(SettingsPath)) _settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath)) ?? new(); }
        catch { _settings = new(); }
    }

    private static void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(_settings));
        }
        catch { }
    }

    /// <summary>
    /// Empty strings mean "not set"; the property names are also the JSON field names in
    /// settings.json.
    /// </summary>
    private sealed class Settings
    {
        public string GameFolder { get; set; } = "";
        public string WinePrefix { get; set; } = "";
    }
}
