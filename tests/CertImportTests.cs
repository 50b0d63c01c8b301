using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Prospect.Client.Config.Tests;

public class CertImportTests
{
    /// <summary>
    /// Validity runs from one day back to one day ahead, so the certificate is current when the
    /// tests run.
    /// </summary>
    private static X509Certificate2 SelfSigned() =>
        new CertificateRequest("CN=127.0.0.1", ECDsa.Create(), HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));

    /// <summary>Une racine Steam avec les stand-ins de wine/wineserver et un préfixe ; rend son system.reg.</summary>
    private static string LayOutProton(User u)
    {
        var steamapps = Path.Combine(u.Home, ".steam", "steam", "steamapps");
        var bin = Directory.CreateDirectory(Path.Combine(steamapps, "common", "Proton - Stand-in", "files", "bin")).FullName;
        foreach (var stub in new[] { "wine", "wineserver" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, "stubs", stub), Path.Combine(bin, stub));
        var systemReg = Path.Combine(Directory.CreateDirectory(Path.Combine(steamapps, "compatdata", "868270", "pfx")).FullName, "system.reg");
        // The registry holds only this header, so any thumbprint found later was written by the
        // program.
        File.WriteAllText(systemReg, "WINE REGISTRY Version 2\n");
        return systemReg;
    }

    [Fact]
    public void ImportsTheBackendsCertificateIntoThePrefix()
    {
        using var u = new User();
        var systemReg = LayOutProton(u);
        using var cert = SelfSigned();
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint for the URL.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Every connection gets a TLS handshake with the test certificate, so the program can read
        // it from the server.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                using var ssl = new SslStream(client.GetStream());
                await ssl.AuthenticateAsServerAsync(cert);
            }
        });
        u.Run("", "--folder", u.Game, "--set", $"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        // Empty answers after option 5 cancel, and system.reg must stay unchanged.
        Assert.Contains("⚠ Annulé.", u.Run("5\n\n\n\n0\n").Output);
        Assert.DoesNotContain(cert.Thumbprint, File.ReadAllText(systemReg));
        // The only difference from the cancelled run is "o" at the second prompt, which leads to
        // the import.
        var output = u.Run("5\no\n\n\n0\n").Output;
        // Stopping the listener makes the pending accept fail, which ends the background loop.
        listener.Stop();
        Assert.Contains("✔ Certificat importé", output);
        Assert.Contains(cert.Thumbprint, File.ReadAllText(systemReg));
        // The prefix directory is saved in the settings.
        Assert.Contains(Path.GetDirectoryName(systemReg)!, u.Settings);
    }

    [Fact]
    public void FallsBackToACrtFileAndStopsWithoutOneOrWithoutProton()
    {
        using var u = new User();
        var systemReg = LayOutProton(u);
        using var cert = SelfSigned();
        var crt = Path.Combine(u.Home, "serveur.crt");
        File.WriteAllBytes(crt, cert.Export(X509ContentType.Cert));
        // Starting and then stopping the listener yields a port that nothing listens on, so
        // fetching the certificate fails.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        closed.Stop();
        u.Run("", "--folder", u.Game, "--set", $"https://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}");
        // The program then asks for a .crt path, and this run supplies the exported certificate.
        Assert.Contains("✔ Certificat importé", u.Run($"5\n{crt}\n\n\n0\n").Output);
        Assert.Contains(cert.Thumbprint, File.ReadAllText(systemReg));

        // An empty path at that prompt cancels.
        Assert.Contains("⚠ Annulé.", u.Run("5\n\n0\n").Output);

        using var withoutProton = new User();
        // A user without LayOutProton has no wine under the Steam root, so the program stops even
        // when given a valid .crt.
        Assert.Contains("⚠ Aucun wine Proton trouvé", withoutProton.Run($"5\n{crt}\n0\n").Output);
    }
}
