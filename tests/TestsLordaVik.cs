/*
 * Integration tests that start the real LordaVik.exe under mono with /silencieux and drive it over
 * raw TCP with hand-written HTTP/1.1 requests, as the page would. Each test gets a fresh process:
 * the constructor wipes the test settings folder and log, then waits for port 8765 to accept
 * connections, and Dispose stops whatever process is current. Requete reads until the server
 * closes the socket, and Statut and Corps cut the status code and body out of that raw text. Jeton
 * pulls the 64-hex launch token from the page; tests send it in an X-LordaVik header to reach the
 * guarded routes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// Un seul port : un seul LordaVik à la fois, donc aucun test en parallèle.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Chaque test lance le vrai LordaVik.exe sous mono avec /silencieux et lui parle HTTP comme la page.
public class TestsLordaVik : IDisposable
{
    // tests/bin/<Configuration>/net10.0/ → src/bin/<Configuration>/net48/
    private static readonly string dossierExe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "src", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48"));
    /// <summary>
    /// Test-mode settings folder next to the exe; the constructor deletes it so each test starts
    /// with no saved settings, and several tests inspect files inside it.
    /// </summary>
    private static readonly string reglagesTest = Path.Combine(dossierExe, "reglages-test");
    private const string HOTE = "Host: 127.0.0.1:8765\r\n";
    /// <summary>
    /// Replaced by each Demarrer call, so after a restart Dispose stops the new process.
    /// </summary>
    private Process programme;

    public TestsLordaVik()
    {
        if (Directory.Exists(reglagesTest)) Directory.Delete(reglagesTest, true);
        File.Delete(Path.Combine(dossierExe, "journal-test.txt"));
        Demarrer();
    }

    public void Dispose()
    {
        // Kill only if still running; tests that already quit the program skip it, and the final
        // wait frees the port for the next test.
        if (!programme.WaitForExit(0)) programme.Kill();
        programme.WaitForExit();
    }

    private void Demarrer()
    {
        programme = Lancer();
        // Polls up to 150 times at 100 ms, about 15 s; the first accepted connection means the
        // server is listening.
        for (int i = 0; i < 150; i++)
        {
            try { using (new TcpClient("127.0.0.1", 8765)) return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new Exception("LordaVik ne répond pas sur le port 8765");
    }

    private Process Lancer()
    {
        // The tests expect the log and the settings folder beside the exe, so the process runs
        // from that folder.
        return Process.Start(new ProcessStartInfo("mono", "LordaVik.exe /silencieux") { WorkingDirectory = dossierExe });
    }

    // Requête brute : la réponse entière (Connection: close).
    private static string Requete(string methode, string chemin, string corps = "", string entetes = HOTE)
    {
        // One connection per request.
        using (TcpClient client = new TcpClient("127.0.0.1", 8765))
        {
            NetworkStream flux = client.GetStream();
            // Content-Length counts UTF-8 bytes, not characters: {"a":1,"b":"é"} is 15 characters
            // but 16 bytes.
            byte[] octets = Encoding.UTF8.GetBytes(corps);
            // Content-Length is always sent, 0 for a GET with no body; entetes must end with CRLF.
            flux.Write(Encoding.ASCII.GetBytes(methode + " " + chemin + " HTTP/1.1\r\n" + entetes + "Content-Length: " + octets.Length + "\r\n\r\n"));
            flux.Write(octets);
            return new StreamReader(flux, Encoding.UTF8).ReadToEnd();
        }
    }

    /// <summary>
    /// Characters 9 to 11 of a status line such as "HTTP/1.1 204 No Content" are the code.
    /// </summary>
    private static string Statut(string reponse) { return reponse.Substring(9, 3); }
    private static string Corps(string reponse) { return reponse.Substring(reponse.IndexOf("\r\n\r\n") + 4); }

    private string Jeton()
    {
        string page = Requete("GET", "/tchat.html");
        Assert.Equal("200", Statut(page));
        Assert.Contains("Content-Type: text/html; charset=utf-8", page);
        Assert.DoesNotContain("__BT_SECRET__", page);
        // Takes the first quoted 64-character lowercase hex string; returns an empty string when
        // none matches, which the length check then catches.
        return Regex.Match(page, "\"([0-9a-f]{64})\"").Groups[1].Value;
    }

    // Avant que le plateau existe (controleur), /quitter répond 204 sans effet : on le renvoie.
    private void Quitter()
    {
        // At most five attempts, each waiting up to 1 s for the exit.
        for (int i = 0; i < 5 && !programme.HasExited; i++)
        {
            Assert.Equal("204", Statut(Requete("POST", "/quitter")));
            programme.WaitForExit(1000);
        }
        Assert.True(programme.HasExited);
    }

    [Fact]
    public void LaPageRedirigeEtPorteLeJetonDuLancement()
    {
        Assert.Contains("Location: /tchat.html", Requete("GET", "/"));
        Assert.Equal("302", Statut(Requete("GET", "/index.html")));
        string jeton = Jeton();
        Assert.Equal(64, jeton.Length);
        // The token is the same across requests in one run and changes after a restart.
        Assert.Equal(jeton, Jeton());
        Quitter();
        Demarrer();
        Assert.NotEqual(jeton, Jeton());
    }

    [Fact]
    public void LesReglagesFusionnentEtNullEfface()
    {
        Assert.Equal("204", Statut(Requete("POST", "/reglages", "{\"a\":1,\"b\":\"é\"}")));
        // null removes "a", "b" survives from the first post and "c" is added.
        Assert.Equal("204", Statut(Requete("POST", "/reglages", "{\"a\":null,\"c\":[2]}")));
        string reglages = Corps(Requete("GET", "/reglages"));
        Assert.Contains("\"b\":\"é\"", reglages);
        Assert.Contains("\"c\":[2]", reglages);
        Assert.DoesNotContain("\"a\"", reglages);
        // No temporary file may remain after a save.
        Assert.False(File.Exists(Path.Combine(reglagesTest, "LordaVik-reglages.json.tmp")));
    }

    [Fact]
    public void DesReglagesAbsentsOuQuiNeSontPasUnObjetValentVide()
    {
        Assert.Equal("{}", Corps(Requete("GET", "/reglages")));
        // A settings file holding an array reads back as an empty object.
        File.WriteAllText(Path.Combine(reglagesTest, "LordaVik-reglages.json"), "[1,2]");
        Assert.Equal("{}", Corps(Requete("GET", "/reglages")));
    }

    [Fact]
    public void LExportRetireLesClesPropresALOrdi()
    {
        // Keys with a dotted suffix such as "roles.x" are machine-specific, while plain "roles" is
        // kept; only theme and roles should survive the export.
        Requete("POST", "/reglages", "{\"auth\":1,\"__maj\":1,\"fenetres\":1,\"calc\":1,\"roles.x\":1,\"suspects.x\":1,\"activite\":1,\"stats.x\":1,\"dernier.x\":1,\"jour.x\":1,\"epingles.x\":1,\"annoncesRetirees.x\":1,\"modlog.x\":1,\"theme\":\"sombre\",\"roles\":2}");
        string reponse = Requete("GET", "/exporter");
        Assert.Contains("Content-Disposition: attachment; filename=\"LordaVik-reglages-partage.json\"", reponse);
        Assert.Equal("{\"theme\":\"sombre\",\"roles\":2}", Corps(reponse));
    }

    [Fact]
    public void WizeBotGardeLAutorisationChiffreeEtSuitLaGeneration()
    {
        string cle = HOTE + "X-LordaVik: " + Jeton() + "\r\n";
        // Storing replies with the generation only; a call with just client and chaine reads back
        // the stored entry and access token.
        Assert.Equal("{\"gen\":1}", Corps(Requete("POST", "/wizebot/autorisation", "{\"client\":\"abc\",\"chaine\":\"foo\",\"gen\":1,\"refresh_token\":\"RAFRAICHIR\",\"access_token\":\"ACCES\",\"exp\":99}", cle)));
        Assert.Equal("{\"gen\":1,\"entree\":{\"refresh_token\":\"RAFRAICHIR\",\"chaine\":\"foo\",\"client\":\"abc\"},\"acces\":{\"access_token\":\"ACCES\",\"exp\":99}}",
            Corps(Requete("POST", "/wizebot/autorisation", "{\"client\":\"abc\",\"chaine\":\"foo\"}", cle)));
        // The saved file must not contain the refresh token as plain text.
        Assert.DoesNotContain("RAFRAICHIR", File.ReadAllText(Path.Combine(reglagesTest, "LordaVik-wizebot.dat"), Encoding.Latin1));
        // Forgetting raises the generation to 2, so a later store carrying gen 1 is refused with
        // 409.
        Assert.Equal("{\"gen\":2}", Corps(Requete("POST", "/wizebot/oublier", "{\"client\":\"abc\",\"chaine\":\"foo\"}", cle)));
        Assert.Equal("409", Statut(Requete("POST", "/wizebot/autorisation", "{\"client\":\"abc\",\"chaine\":\"foo\",\"gen\":1,\"refresh_token\":\"R\"}", cle)));
        Assert.Equal("400", Statut(Requete("POST", "/wizebot/autorisation", "{\"client\":\"abc\"}", cle)));
        Assert.Equal("400", Statut(Requete("GET", "/wizebot/autorisation", "{\"client\":\"abc\",\"chaine\":\"foo\"}", cle)));
        Assert.Equal("403", Statut(Requete("POST", "/wizebot/autorisation", "{\"client\":\"abc\",\"chaine\":\"foo\"}", HOTE + "X-LordaVik: " + new string('0', 64) + "\r\n")));
        Assert.Equal("403", Statut(Requete("POST", "/wizebot/oublier", "{\"client\":\"abc\",\"chaine\":\"foo\"}")));
    }

    [Fact]
    public void UneImageSeGardeSeRelitEtSEfface()
    {
        // The content type in the data URL is stored and returned as Content-Type, with the base64
        // data decoded to raw bytes.
        Assert.Equal("204", Statut(Requete("POST", "/images/logo", "data:image/gif;base64,R0lGODlh")));
        string reponse = Requete("GET", "/images/logo");
        Assert.Contains("Content-Type: image/gif", reponse);
        Assert.Equal("GIF89a", Corps(reponse));
        // A POST with an empty body deletes the image.
        Assert.Equal("204", Statut(Requete("POST", "/images/logo")));
        Assert.Equal("404", Statut(Requete("GET", "/images/logo")));
    }

    [Fact]
    public void UneCleOuUnCorpsDImageInvalideDonne400()
    {
        // The test expects 400 for an uppercase key, a 13-character key, an svg type and a data
        // URL without base64.
        Assert.Equal("400", Statut(Requete("GET", "/images/Logo")));
        Assert.Equal("400", Statut(Requete("POST", "/images/abcdefghijklm", "data:image/gif;base64,R0lGODlh")));
        Assert.Equal("400", Statut(Requete("POST", "/images/logo", "data:image/svg+xml;base64,R0lGODlh")));
        Assert.Equal("400", Statut(Requete("POST", "/images/logo", "data:image/gif,GIF89a")));
    }

    [Fact]
    public void LaVersionEstLaDateDeCompilation()
    {
        string version = Corps(Requete("GET", "/version"));
        DateTime compile = DateTime.ParseExact(version, "dd/MM/yyyy HH'h'mm", System.Globalization.CultureInfo.InvariantCulture);
        // Passes if the version stamp is within 3 minutes of the exe's write time; the version
        // string is the failure message.
        Assert.True(Math.Abs((File.GetLastWriteTime(Path.Combine(dossierExe, "LordaVik.exe")) - compile).TotalMinutes) < 3, version);
    }

    [Fact]
    public void LeProgrammeSArreteQuandLeDernierFluxSeFerme()
    {
        using (TcpClient presence = new TcpClient("127.0.0.1", 8765))
        {
            presence.GetStream().Write(Encoding.ASCII.GetBytes("GET /presence HTTP/1.1\r\n" + HOTE + "\r\n"));
            byte[] lu = new byte[512];
            // Reads only the first chunk and leaves the stream open.
            Assert.Contains(": bonjour", Encoding.ASCII.GetString(lu, 0, presence.GetStream().Read(lu, 0, lu.Length)));
            Thread.Sleep(4000);
            // An open stream keeps the program alive past 4 s.
            Assert.False(programme.HasExited);
        }
        // Once the last stream closes, the process must exit within 7 s.
        Assert.True(programme.WaitForExit(7000));
    }

    [Fact]
    public void VivantAnnuleLArretPrevuParFermeture()
    {
        Assert.Equal("204", Statut(Requete("POST", "/fermeture")));
        // /vivant cancels the stop scheduled by /fermeture, so the program still answers 4.5 s
        // later.
        Assert.Equal("204", Statut(Requete("GET", "/vivant")));
        Thread.Sleep(4500);
        Assert.Equal("200", Statut(Requete("GET", "/version")));
        Quitter();
    }

    [Fact]
    public void UnHoteOuUneOrigineEtrangersSontRefuses()
    {
        Assert.Equal("403", Statut(Requete("GET", "/version", "", "Host: evil.example:8765\r\n")));
        Assert.Equal("403", Statut(Requete("GET", "/reglages", "", HOTE + "Origin: http://evil.example\r\n")));
        // A matching localhost Origin is allowed.
        Assert.Equal("200", Statut(Requete("GET", "/version", "", "Host: localhost:8765\r\nOrigin: http://localhost:8765\r\n")));
        Assert.Equal("404", Statut(Requete("GET", "/inconnue")));
    }

    [Fact]
    public void LeModeTestJournaliseEtGardeSesReglagesACote()
    {
        Requete("POST", "/reglages", "{\"a\":1}");
        // Test mode logs each request to journal-test.txt and writes the settings file exactly as
        // posted.
        Assert.Contains("POST /reglages", File.ReadAllText(Path.Combine(dossierExe, "journal-test.txt")));
        Assert.Equal("{\"a\":1}", File.ReadAllText(Path.Combine(reglagesTest, "LordaVik-reglages.json")));
    }

    [Fact]
    public void UneDeuxiemeCopieSeTermineEtLaPremiereRepond()
    {
        // A second copy must exit within 10 s while the first keeps answering.
        using (Process seconde = Lancer())
            Assert.True(seconde.WaitForExit(10000));
        Assert.Equal("200", Statut(Requete("GET", "/version")));
    }
}
