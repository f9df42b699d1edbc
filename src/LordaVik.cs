/*
 * Runs a single-instance tray application that serves a chat page from a small HTTP server on the
 * loopback interface, and exits once no page keeps it alive. Main claims a named mutex, starts the
 * listener, hands each accepted connection to Traiter on the thread pool, and runs the Windows
 * Forms loop that holds the tray icon and a watchdog timer. Traiter parses requests by hand and
 * rejects unexpected Host or Origin values. It then routes to JSON settings, stored images,
 * version text and WizeBot credentials encrypted with DPAPI. The page's /presence stream and its
 * /vivant, /absence and /fermeture calls move dernierSignal, arretPrevu and partieSurTwitch, which
 * the watchdog reads.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography;

internal static class LordaVik
{
    private const int PORT = 8765;
    private const string ADRESSE = "http://localhost:8765/tchat.html";
    /// <summary>
    /// Used by the /presence finally block and by /fermeture to set arretPrevu; a page that
    /// reconnects within this delay resets arretPrevu to MaxValue, so no exit happens.
    /// </summary>
    private const int DELAI_ARRET_S = 3;
    /// <summary>
    /// Set from the /silencieux argument; it moves settings beside the executable, picks another
    /// mutex name, skips the message box and the first browser launch, and turns on the request
    /// journal.
    /// </summary>
    private static bool silencieux;
    /// <summary>
    /// Posted to the UI thread by /quitter through controleur, so the exit runs on the thread that
    /// owns the message loop.
    /// </summary>
    private static Action quitter;
    private static Control controleur;
    /// <summary>
    /// Folder of the executable, used for test-mode settings and the journal file.
    /// </summary>
    private static readonly string dossier = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    /// <summary>
    /// Regenerated at every launch and injected into the served page; the WizeBot routes refuse any
    /// request whose X-LordaVik header does not match it.
    /// </summary>
    private static readonly string SECRET = NouveauSecret();

    /// <summary>
    /// Draws 32 random bytes and renders them as hex pairs with the dashes removed, giving a
    /// 64-character lowercase string.
    /// </summary>
    private static string NouveauSecret()
    {
        byte[] raw = new byte[32];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            rng.GetBytes(raw);
        return BitConverter.ToString(raw).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Not readonly because Main points these paths at the test folder before any request can use
    /// them.
    /// </summary>
    private static string dossierReglages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LordaVik");
    private static string fichierReglages = Path.Combine(dossierReglages, "LordaVik-reglages.json");
    /// <summary>
    /// Guards the settings file and the image files, so a read-modify-write on one connection
    /// cannot interleave with another.
    /// </summary>
    private static readonly object verrou = new object();
    // Les identifiants WizeBot sont protégés par Windows (DPAPI : seul cet ordi, ce compte).
    private static string fichierWizebot = Path.Combine(dossierReglages, "LordaVik-wizebot.dat");
    private static readonly object verrouWz = new object();
    /// <summary>
    /// Held only in memory and starts at 1 on each launch; /wizebot/oublier bumps it, and a write
    /// carrying an older value gets 409.
    /// </summary>
    private static int generationWz = 1;
    /// <summary>
    /// Access tokens per client|chaine key, kept in memory only; EcrireWizebot is only ever given
    /// the other dictionary, so these vanish when the process ends.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, object>> accesWz = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, object>>();
    /// <summary>
    /// Starts 60 s ahead, so with the 90 s watchdog limit a fresh launch has about 150 s for a page
    /// to connect before it exits.
    /// </summary>
    private static DateTime dernierSignal = DateTime.Now.AddSeconds(60);
    /// <summary>
    /// MaxValue means no exit is planned; the last page to leave sets a time, and /vivant or a new
    /// /presence stream clears it.
    /// </summary>
    private static DateTime arretPrevu = DateTime.MaxValue;
    /// <summary>
    /// Count of open /presence streams, changed with Interlocked; the show thread opens a browser
    /// only while it is zero.
    /// </summary>
    private static int pagesOuvertes = 0;
    /// <summary>
    /// Bumped for each show request while a page is open; each /presence loop compares it with its
    /// own copy and sends a montrer event when it changes.
    /// </summary>
    private static int demandesMontrer = 0;
    /// <summary>
    /// Until this moment, set two minutes ahead by /absence, the departure of the last page delays
    /// the exit to here instead of DELAI_ARRET_S later.
    /// </summary>
    private static DateTime partieSurTwitch = DateTime.MinValue;

    [DllImport("user32.dll")] private static extern bool EnumWindows(RappelFenetre rappel, IntPtr param);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr fenetre, System.Text.StringBuilder texte, int max);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr fenetre);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr fenetre);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr fenetre, int mode);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr fenetre);
    private delegate bool RappelFenetre(IntPtr fenetre, IntPtr param);

    // Cherche une fenêtre visible dont le titre commence par LordaVik et la ramène au premier plan.
    private static bool MontrerFenetreOuverte()
    {
        IntPtr trouvee = IntPtr.Zero;
        // EnumWindows stops at the first callback returning false, so trouvee holds the first
        // visible window whose title starts with LordaVik; titles are read into a 256-character
        // buffer.
        EnumWindows(delegate(IntPtr f, IntPtr p)
        {
            if (!IsWindowVisible(f)) return true;
            System.Text.StringBuilder titre = new System.Text.StringBuilder(256);
            GetWindowText(f, titre, 256);
            if (titre.ToString().StartsWith("LordaVik")) { trouvee = f; return false; }
            return true;
        }, IntPtr.Zero);
        if (trouvee == IntPtr.Zero) return false;
        if (IsIconic(trouvee)) ShowWindow(trouvee, 9);   // SW_RESTORE
        SetForegroundWindow(trouvee);
        return true;
    }

    [STAThread]
    private static void Main(string[] args)
    {
        silencieux = Array.IndexOf(args, "/silencieux") >= 0;
        if (silencieux)
        {
            // Le test ne doit jamais toucher aux vrais réglages de l'utilisatrice.
            dossierReglages = Path.Combine(dossier, "reglages-test");
            fichierReglages = Path.Combine(dossierReglages, "LordaVik-reglages.json");
            fichierWizebot = Path.Combine(dossierReglages, "LordaVik-wizebot.dat");
        }
        // Distinct names let a test instance and a normal one run side by side; the name also
        // prefixes the show event.
        string nom = silencieux ? "LordaVik-test" : "LordaVik-VeldaRio";
        bool premier;
        // premier is false when another process already holds this name; GC.KeepAlive at the end
        // of Main keeps this object reachable for the whole run.
        Mutex unique = new Mutex(true, nom, out premier);
        if (!premier)
        {
            // Une instance tourne déjà : on lui demande de s'afficher.
            if (!MontrerFenetreOuverte())
            {
                EventWaitHandle deja;
                // Fallback when no matching window is visible: the running instance waits on this
                // event in its own thread.
                if (EventWaitHandle.TryOpenExisting(nom + "-montrer", out deja)) { deja.Set(); deja.Dispose(); }
            }
            return;
        }

        // Une instance lancée en second réveille la première.
        EventWaitHandle montrer = new EventWaitHandle(false, EventResetMode.AutoReset, nom + "-montrer");
        // A background thread does not keep the process alive; with AutoReset, each Set releases
        // one WaitOne.
        new Thread(delegate()
        {
            while (true)
            {
                montrer.WaitOne();
                if (pagesOuvertes > 0) Interlocked.Increment(ref demandesMontrer);
                else Ouvrir(ADRESSE);   // personne sur la page : elle s'ouvre
            }
        }) { IsBackground = true }.Start();

        TcpListener ecoute;
        try
        {
            // Bound to loopback only, so other machines cannot connect; a SocketException here
            // means another process already holds the port.
            ecoute = new TcpListener(IPAddress.Loopback, PORT);
            ecoute.Start();
        }
        catch (SocketException)
        {
            if (!silencieux)
                MessageBox.Show("L'adresse du tchat (port " + PORT + ") est déjà utilisée, sans doute par une ancienne version de LordaVik ou TchatTwitch.\n\nFerme-la (icône près de l'horloge → Quitter le tchat), puis relance LordaVik.\nSi ça continue, redémarre le PC.",
                    "LordaVik", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Creates the settings folder before any request arrives; if it fails, EcrireWizebot calls
        // Preparer again before writing.
        Preparer();
        new Thread(delegate() { Boucle(ecoute); }) { IsBackground = true }.Start();

        Application.EnableVisualStyles();
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("Ouvrir le tchat", null, delegate(object o, EventArgs e) { Ouvrir(ADRESSE); });
        menu.Items.Add("Ouvrir le dossier des réglages", null, delegate(object o, EventArgs e) { Ouvrir(dossierReglages); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quitter le tchat", null, delegate(object o, EventArgs e) { Application.Exit(); });

        NotifyIcon icone = new NotifyIcon();
        icone.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location) ?? System.Drawing.SystemIcons.Application;
        icone.Text = "LordaVik — © VeldaRio";
        icone.ContextMenuStrip = menu;
        icone.Visible = true;
        icone.DoubleClick += delegate(object o, EventArgs e) { Ouvrir(ADRESSE); };

        if (!silencieux) Ouvrir(ADRESSE);
        quitter = delegate() { Application.Exit(); };
        // An empty control whose handle is created here on the UI thread, giving worker threads a
        // BeginInvoke target before Application.Run starts.
        controleur = new Control();
        controleur.CreateControl();

        // A Windows Forms timer, so its ticks run on the UI thread and can call Application.Exit
        // directly, twice a second.
        System.Windows.Forms.Timer chien = new System.Windows.Forms.Timer();
        chien.Interval = 500;
        chien.Tick += delegate(object o, EventArgs e)
        {
            DateTime maintenant = DateTime.Now;
            // Exits when a planned stop has passed or no liveness signal came for 90 s; an open
            // /presence stream refreshes dernierSignal about once a second.
            if (maintenant > arretPrevu || (maintenant - dernierSignal).TotalSeconds > 90)
                Application.Exit();
        };
        chien.Start();

        // No main form: the loop ends on Application.Exit from the menu, the watchdog or /quitter.
        Application.Run();
        icone.Visible = false;
        // Stopping the listener makes AcceptTcpClient throw in Boucle, which ends that loop.
        ecoute.Stop();
        GC.KeepAlive(unique);
    }

    /// <summary>
    /// Callers hold verrou. Returns the raw file text, or {} when the file is missing or its text
    /// does not start with a brace.
    /// </summary>
    private static string LireReglages()
    {
        if (!File.Exists(fichierReglages)) return "{}";
        string contenu = File.ReadAllText(fichierReglages, Encoding.UTF8);
        return contenu.TrimStart().StartsWith("{") ? contenu : "{}";
    }

    /// <summary>
    /// Writes the whole JSON to a .tmp sibling, then swaps it in with File.Replace, or File.Move
    /// the first time, so the settings file is replaced whole rather than rewritten in place.
    /// </summary>
    private static void EcrireReglages(string json)
    {
        string tmp = fichierReglages + ".tmp";
        File.WriteAllText(tmp, json, new UTF8Encoding(false));
        if (File.Exists(fichierReglages)) File.Replace(tmp, fichierReglages, null);
        else File.Move(tmp, fichierReglages);
    }

    /// <summary>
    /// Optional DPAPI entropy: data protected with it can be unprotected only by passing the same
    /// bytes again.
    /// </summary>
    private static readonly byte[] SEL_WZ = Encoding.UTF8.GetBytes("LordaVik-WizeBot");

    // Tous les comptes WizeBot connus (un par « client+chaîne »). Chiffré Windows, comme les
    // tokens — d'où le .dat, illisible en Bloc-notes, que le bouton Exporter ne touche pas.
    private static System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, object>> LireWizebot()
    {
        // A missing file, a file encrypted under another Windows account and a corrupt file all
        // yield an empty dictionary.
        System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
        try
        {
            if (!File.Exists(fichierWizebot)) return new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, object>>();
            byte[] clair = ProtectedData.Unprotect(File.ReadAllBytes(fichierWizebot), SEL_WZ, DataProtectionScope.CurrentUser);
            return ser.Deserialize<System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, object>>>(Encoding.UTF8.GetString(clair))
                ?? new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, object>>();
        }
        catch { return new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, object>>(); }
    }

    /// <summary>
    /// Callers hold verrouWz.
    /// </summary>
    private static void EcrireWizebot(System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, object>> tout)
    {
        Preparer();
        // An empty set deletes the file instead of writing an encrypted empty object; a failed
        // delete is ignored.
        if (tout.Count == 0) { try { File.Delete(fichierWizebot); } catch { } return; }
        // Encrypted with CurrentUser scope and the same entropy as LireWizebot, then swapped in
        // through a .tmp file as in EcrireReglages.
        byte[] chiffre = ProtectedData.Protect(Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(tout)), SEL_WZ, DataProtectionScope.CurrentUser);
        string tmp = fichierWizebot + ".tmp";
        File.WriteAllBytes(tmp, chiffre);
        if (File.Exists(fichierWizebot)) File.Replace(tmp, fichierWizebot, null);
        else File.Move(tmp, fichierWizebot);
    }

    // Comparaison à durée constante : ce jeton couvre /wizebot/autorisation, qui déclenche
    // l'écriture des identifiants WizeBot — on ne le laisse pas deviner octet par octet.
    private static bool EgalConstant(string a, string b)
    {
        // Starting from the length XOR makes unequal lengths give a nonzero diff, and the loop
        // visits every character of the shorter string without leaving early. Example: "ab"
        // against "ac" leaves diff at 'b' ^ 'c', which is 1, so the result is false.
        int diff = a.Length ^ b.Length;
        for (int i = 0; i < a.Length && i < b.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }

    private static void Preparer()
    {
        try { Directory.CreateDirectory(dossierReglages); } catch { /* on réessaiera */ }
    }


    private static void Ouvrir(string cible)
    {
        try
        {
            // UseShellExecute lets Windows pick the handler: the default browser for the URL,
            // Explorer for the settings folder.
            Process.Start(new ProcessStartInfo(cible) { UseShellExecute = true });
        }
        catch { /* pas de navigateur par défaut enregistré */ }
    }

    private static void Boucle(TcpListener ecoute)
    {
        while (true)
        {
            TcpClient client;
            try { client = ecoute.AcceptTcpClient(); }
            catch { break; }   // le listener a été arrêté à la fermeture

            // Each connection runs on a pool thread, so a long /presence stream does not block new
            // accepts; client is declared inside the loop, so each delegate captures its own
            // connection.
            ThreadPool.QueueUserWorkItem(delegate(object o)
            {
                try { Traiter(client); }
                catch { /* une connexion en erreur ne doit pas tuer le tchat */ }
                finally { client.Close(); }
            });
        }
    }

    private static void Traiter(TcpClient client)
    {
        // A silent client is dropped after 10 s of waiting on a read; /presence later sets this to
        // 0 for an unlimited wait.
        client.ReceiveTimeout = 10000;
        NetworkStream flux = client.GetStream();
        MemoryStream tete = new MemoryStream();
        int vus = 0, octet;
        // Reads one byte at a time, so nothing after the blank line is taken from the stream and
        // the body is left for the Read loop below.
        while (vus < 4 && (octet = flux.ReadByte()) >= 0)
        {
            tete.WriteByte((byte)octet);
            // vus counts consecutive CR or LF bytes and resets on any other byte; four in a row,
            // as in CRLF CRLF, ends the header.
            vus = (octet == 13 || octet == 10) ? vus + 1 : 0;
            // A header larger than 64 KiB closes the connection with no reply.
            if (tete.Length > 65536) return;
        }
        string entete = Encoding.ASCII.GetString(tete.ToArray());
        // Only CRLF splits lines, and ASCII decoding turns any non-ASCII byte into a question
        // mark.
        string[] lignes = entete.Split(new string[] { "\r\n" }, StringSplitOptions.None);
        string[] demande = lignes[0].Split(' ');
        // A request line without a space-separated path gets no reply.
        if (demande.Length < 2) return;
        string methode = demande[0], chemin = demande[1];
        int iPoint = chemin.IndexOf('?');
        if (iPoint >= 0) chemin = chemin.Substring(0, iPoint);   // le cache-buster est ignoré

        // Test mode appends the time, method, path and client port to journal-test.txt beside the
        // executable, under verrou so lines from concurrent connections do not mix.
        if (silencieux)
        {
            try { lock (verrou) System.IO.File.AppendAllText(System.IO.Path.Combine(dossier, "journal-test.txt"), DateTime.Now.ToString("HH:mm:ss") + " " + methode + " " + chemin + " " + ((System.Net.IPEndPoint)client.Client.RemoteEndPoint).Port + "\r\n"); }
            catch { }
        }

        int longueur = 0;
        string hote = "", origine = null, secret = null;
        foreach (string ligne in lignes)
        {
            // Header names match without regard to case, and when a header repeats, the last one
            // wins. Host and Origin are lowercased for the comparisons below, and an unparsable
            // Content-Length leaves longueur at 0.
            if (ligne.StartsWith("X-LordaVik:", StringComparison.OrdinalIgnoreCase)) secret = ligne.Substring(11).Trim();
            else if (ligne.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) Int32.TryParse(ligne.Substring(15).Trim(), out longueur);
            else if (ligne.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)) hote = ligne.Substring(5).Trim().ToLowerInvariant();
            else if (ligne.StartsWith("Origin:", StringComparison.OrdinalIgnoreCase)) origine = ligne.Substring(7).Trim().ToLowerInvariant();
        }

        // DNS rebinding : un faux nom peut pointer sur 127.0.0.1 ; le navigateur garde alors
        // l'Host du vrai nom (ou un Origin inconnu).
        bool hoteOk = hote == "localhost:" + PORT || hote == "127.0.0.1:" + PORT;
        // A request without an Origin header passes; one that has it must name one of the two
        // local origins on this port.
        bool origineOk = origine == null || origine == "http://localhost:" + PORT || origine == "http://127.0.0.1:" + PORT;
        // The body buffer is capped at 20 MiB and filled until full or until the peer stops
        // sending; recu holds the bytes actually read, which the handlers use instead of
        // corps.Length.
        byte[] corps = new byte[Math.Min(longueur, 20 * 1024 * 1024)];
        int recu = 0;
        while (recu < corps.Length)
        {
            int lu = flux.Read(corps, recu, corps.Length - recu);
            if (lu <= 0) break;
            recu += lu;
        }

        // Host ou Origin inattendu : rien n'est servi.
        if (!hoteOk || !origineOk) { Repondre(flux, "403 Forbidden", "text/plain", Encoding.UTF8.GetBytes("refusé"), null); return; }
        // Routes are tried in order; a request matching none falls through to the 404 at the end.
        if (methode == "GET" && (chemin == "/" || chemin == "/index.html"))
        {
            Repondre(flux, "302 Found", "text/plain", new byte[0], "Location: /tchat.html\r\n");
            return;
        }
        if (methode == "GET" && chemin == "/tchat.html")
        {
            // Page() returns the cached bytes with the launch secret already inserted.
            Repondre(flux, "200 OK", "text/html; charset=utf-8", Page(), null);
            return;
        }
        if (methode == "GET" && chemin == "/reglages")
        {
            string contenu;
            // Read under verrou, the lock POST /reglages holds for its whole read-modify-write.
            lock (verrou) contenu = LireReglages();
            Repondre(flux, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(contenu), null);
            return;
        }
        if (methode == "POST" && chemin == "/reglages")
        {
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
            var envoyes = ser.Deserialize<System.Collections.Generic.Dictionary<string, object>>(Encoding.UTF8.GetString(corps, 0, recu));
            lock (verrou)
            {
                // Lecture-modification-écriture : un envoi partiel, comme l'import de réglages,
                // ne doit pas effacer les clés dont il ne parle pas (les notes, p.ex.).
                var actuels = ser.Deserialize<System.Collections.Generic.Dictionary<string, object>>(LireReglages()) ?? new System.Collections.Generic.Dictionary<string, object>();
                foreach (var kv in envoyes)
                {
                    // A null value deletes the key and any other value replaces it. Example:
                    // stored {a:1,b:2} with sent {b:null,c:3} becomes {a:1,c:3}.
                    if (kv.Value == null) actuels.Remove(kv.Key); else actuels[kv.Key] = kv.Value;
                }
                EcrireReglages(ser.Serialize(actuels));
            }
            Repondre(flux, "204 No Content", "text/plain", new byte[0], null);
            return;
        }
        if (methode == "GET" && chemin == "/exporter")
        {
            // Sauvegarde portable : on retire ce qui ne se transporte pas — les
            // identifiants (auth) et les réglages de fenêtres, propres à un ordi.
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
            System.Collections.Generic.Dictionary<string, object> tout;
            lock (verrou) tout = ser.Deserialize<System.Collections.Generic.Dictionary<string, object>>(LireReglages());
            var portable = new System.Collections.Generic.Dictionary<string, object>();
            // The filter drops some exact keys and whole prefix families; a new key that must stay
            // on this machine has to be excluded here too.
            if (tout != null)
                foreach (var kv in tout)
                    if (kv.Key != "auth" && kv.Key != "__maj" && kv.Key != "fenetres" && !kv.Key.StartsWith("roles.") && !kv.Key.StartsWith("suspects.") && !kv.Key.StartsWith("activite") && !kv.Key.StartsWith("stats.") && !kv.Key.StartsWith("dernier.") && !kv.Key.StartsWith("jour.") && !kv.Key.StartsWith("epingles.") && !kv.Key.StartsWith("annoncesRetirees.") && kv.Key != "calc" && !kv.Key.StartsWith("modlog."))
                        portable[kv.Key] = kv.Value;
            // Content-Disposition makes the browser save the JSON as a named file instead of
            // showing it.
            Repondre(flux, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(ser.Serialize(portable)), "Content-Disposition: attachment; filename=\"LordaVik-reglages-partage.json\"\r\n");
            return;
        }
        // Identifiants WizeBot partagés entre les pages, réservés à qui connaît le jeton secret.
        if (chemin == "/wizebot/autorisation" || chemin == "/wizebot/oublier")
        {
            // A missing header, a wrong length and a wrong value all get the same 403, and the
            // length test runs before EgalConstant.
            if (secret == null || secret.Length != SECRET.Length || !EgalConstant(secret, SECRET))
            { Repondre(flux, "403 Forbidden", "text/plain", Encoding.UTF8.GetBytes("refusé"), null); return; }
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 1048576 };
            System.Collections.Generic.Dictionary<string, object> m = null;
            // A body that fails to parse leaves m null, which leads to empty chaine and client and
            // then to a 400.
            if (recu > 0) { try { m = ser.Deserialize<System.Collections.Generic.Dictionary<string, object>>(Encoding.UTF8.GetString(corps, 0, recu)); } catch { } }
            string chaine = m != null && m.ContainsKey("chaine") ? Convert.ToString(m["chaine"]) : "";
            string idClient = m != null && m.ContainsKey("client") ? Convert.ToString(m["client"]) : "";
            string cle = idClient + "|" + chaine;   // un compte WizeBot par client+chaîne
            // This check ensures m is non-null for the m.ContainsKey calls below and that only
            // POST reaches the store.
            if (methode != "POST" || chaine == "" || idClient == "") { Repondre(flux, "400 Bad Request", "text/plain", new byte[0], null); return; }
            string reponse; int statut = 200;
            // verrouWz covers the read-modify-write of the encrypted file together with
            // generationWz and accesWz.
            lock (verrouWz)
            {
                var tout = LireWizebot();
                if (chemin == "/wizebot/oublier")
                {
                    // Bumping the generation makes any write prepared before this call fail with
                    // 409.
                    generationWz++;
                    tout.Remove(cle); accesWz.Remove(cle);
                    EcrireWizebot(tout);
                    reponse = ser.Serialize(new System.Collections.Generic.Dictionary<string, object> { { "gen", generationWz } });  // un déconnecté efface son ardoise
                }
                else
                {
                    // A body without refresh_token only reads, one with an outdated gen is
                    // refused, and any other is stored.
                    if (!m.ContainsKey("refresh_token"))
                    {
                        // Simple lecture : l'autorisation (entrée), le jeton en cours (accès)
                        // et la génération, pour se resynchroniser.
                        var etat = new System.Collections.Generic.Dictionary<string, object> { { "gen", generationWz } };
                        if (tout.ContainsKey(cle)) etat["entree"] = tout[cle];
                        if (accesWz.ContainsKey(cle)) etat["acces"] = accesWz[cle];
                        reponse = ser.Serialize(etat);
                    }
                    else if (Convert.ToInt32(m.ContainsKey("gen") ? m["gen"] : 0) != generationWz)
                    {
                        // Un « déconnecter » est arrivé entre la lecture et l'écriture :
                        // on refuse, et le client effacera les siens.
                        statut = 409;
                        // Example: a page reads gen 1, another page calls oublier and gen becomes
                        // 2; the first page's write carrying gen 1 gets 409 with gen 2. A body
                        // with no gen compares as 0, which differs from the starting 1.
                        reponse = ser.Serialize(new System.Collections.Generic.Dictionary<string, object> { { "gen", generationWz } });
                    }
                    else
                    {
                    // Only these fields reach the encrypted file; access_token and exp go to
                    // accesWz instead.
                    var entree = new System.Collections.Generic.Dictionary<string, object>();
                    foreach (string k in new string[] { "refresh_token", "compte", "chaine", "client", "droits", "renouvele", "refresh_exp" })
                        if (m.ContainsKey(k)) entree[k] = m[k];
                    tout[cle] = entree;
                    EcrireWizebot(tout);
                    // A missing exp is stored as 0.
                    if (m.ContainsKey("access_token"))
                        accesWz[cle] = new System.Collections.Generic.Dictionary<string, object> { { "access_token", m["access_token"] }, { "exp", m.ContainsKey("exp") ? m["exp"] : 0 } };
                    reponse = ser.Serialize(new System.Collections.Generic.Dictionary<string, object> { { "gen", generationWz } });
                    }
                }
            }
            // Only 200 and 409 come from this route, both with a JSON body that carries gen.
            Repondre(flux, statut == 200 ? "200 OK" : "409 Conflict", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(reponse), null);
            return;
        }
        // Les images du tchat : une par clé, dans le sous-dossier images des réglages.
        if (chemin.StartsWith("/images/"))
        {
            // The regex allows 2 to 12 lowercase ASCII letters only, so the key holds no dot or
            // slash and the file stays inside the images folder.
            string cle = chemin.Substring(8);
            if (!Regex.IsMatch(cle, "^[a-z]{2,12}$")) { Repondre(flux, "400 Bad Request", "text/plain", new byte[0], null); return; }
            string rep = Path.Combine(dossierReglages, "images"), fic = Path.Combine(rep, cle + ".img");
            // POST stores or deletes, and any other method reads.
            if (methode == "POST")
            {
                // The body is read as a data URL; an empty body deletes the stored image.
                string contenu = Encoding.ASCII.GetString(corps, 0, recu);
                lock (verrou)
                {
                    if (contenu.Length == 0) { try { File.Delete(fic); } catch { } }
                    else
                    {
                        // Accepts PNG, JPEG, WebP and GIF data URLs with base64 content; group 1
                        // is the MIME type and group 3 the payload.
                        Match m = Regex.Match(contenu, "^data:(image/(png|jpeg|webp|gif));base64,([A-Za-z0-9+/=]+)$");
                        if (!m.Success) { Repondre(flux, "400 Bad Request", "text/plain", new byte[0], null); return; }
                        Directory.CreateDirectory(rep);
                        byte[] donnees = Convert.FromBase64String(m.Groups[3].Value);
                        string tmp = fic + ".tmp";
                        using (FileStream fs = File.Create(tmp))
                        {
                            // Stored format is the MIME type, one LF, then the decoded bytes.
                            // Example: a prefix of image/png plus LF puts the split at index 9
                            // when the file is read back.
                            byte[] prefixe = Encoding.ASCII.GetBytes(m.Groups[1].Value + "\n");
                            fs.Write(prefixe, 0, prefixe.Length);
                            fs.Write(donnees, 0, donnees.Length);
                        }
                        if (File.Exists(fic)) File.Replace(tmp, fic, null); else File.Move(tmp, fic);
                    }
                }
                Repondre(flux, "204 No Content", "text/plain", new byte[0], null);
                return;
            }
            byte[] enregistre = null;
            lock (verrou) { if (File.Exists(fic)) enregistre = File.ReadAllBytes(fic); }
            int separateur = enregistre == null ? -1 : Array.IndexOf(enregistre, (byte)10);
            // separateur is -1 for a missing file or one without LF, and 0 when the type is empty;
            // both give 404.
            if (separateur <= 0) { Repondre(flux, "404 Not Found", "text/plain", new byte[0], null); return; }
            byte[] donneesImage = new byte[enregistre.Length - separateur - 1];
            Array.Copy(enregistre, separateur + 1, donneesImage, 0, donneesImage.Length);
            // The stored prefix becomes the Content-Type, so each image is served with the type it
            // was posted with.
            Repondre(flux, "200 OK", Encoding.ASCII.GetString(enregistre, 0, separateur), donneesImage, null);
            return;
        }
        if (methode == "GET" && chemin == "/version")
        {
            Repondre(flux, "200 OK", "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(VERSION), null);
            return;
        }
        if (chemin == "/vivant")
        {
            // A heartbeat from the page: it resets the watchdog clock and cancels any planned
            // exit.
            dernierSignal = DateTime.Now;
            arretPrevu = DateTime.MaxValue;
            Repondre(flux, "204 No Content", "text/plain", new byte[0], null);
            return;
        }
        // Connexion longue : la page maintient un flux ouvert tant qu'elle est affichée.
        // Fermé → l'application s'arrête 3 s plus tard, pour laisser respirer un F5.
        // Si la partie est sur Twitch (/absence), l'arrêt est reporté jusqu'à la fin
        // de cette partie (2 min).
        if (methode == "GET" && chemin == "/presence")
        {
            // A server-sent events header and a first comment line, written directly instead of
            // through Repondre because the stream has no Content-Length and stays open.
            byte[] debut = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/event-stream\r\nCache-Control: no-store\r\nConnection: keep-alive\r\n\r\n: bonjour\n\n");
            flux.Write(debut, 0, debut.Length);
            flux.Flush();
            // Counted before arretPrevu is cleared, so the show thread and /fermeture see the page
            // as open.
            Interlocked.Increment(ref pagesOuvertes);
            dernierSignal = DateTime.Now;
            arretPrevu = DateTime.MaxValue;
            client.ReceiveTimeout = 0;   // le flux dure autant que la page
            try
            {
                Socket sock = client.Client;
                // demandePlace starts at the current count, so show requests made before this
                // stream opened are not replayed to it.
                int compteur = 0, demandePlace = demandesMontrer;
                while (true)
                {
                    // Mort du client (fenêtre fermée, F5, crash) : le serveur voit une
                    // connexion terminée -> Poll lisible, Available 0 -> on part.
                    // Une demande d'affichage d'une seconde instance est relayée à la page.
                    if (sock.Poll(1000000, SelectMode.SelectRead) && sock.Available == 0)
                        break;
                    // Several show requests arriving between two passes collapse into one montrer
                    // event.
                    if (demandesMontrer != demandePlace)
                    {
                        demandePlace = demandesMontrer;
                        byte[] sig = Encoding.ASCII.GetBytes("event: montrer\ndata: 1\n\n");
                        flux.Write(sig, 0, sig.Length);
                        flux.Flush();
                    }
                    // Each pass waits up to one second in Poll, so ten passes are about 10 s.
                    if (++compteur >= 10)   // battement toutes les 10 s
                    {
                        byte[] vivant = Encoding.ASCII.GetBytes(": vivant\n\n");
                        flux.Write(vivant, 0, vivant.Length);
                        flux.Flush();
                        compteur = 0;
                    }
                    dernierSignal = DateTime.Now;
                }
            }
            catch { }
            finally
            {
                // Only the stream that brings the count to zero schedules the exit, at the end of
                // the Twitch window when that is still ahead, else DELAI_ARRET_S from now.
                if (Interlocked.Decrement(ref pagesOuvertes) <= 0)
                    arretPrevu = DateTime.Now < partieSurTwitch ? partieSurTwitch : DateTime.Now.AddSeconds(DELAI_ARRET_S);
            }
            return;
        }
        // Each call moves the window to two minutes from now; arretPrevu is left alone and is set
        // from this window when the last page leaves.
        if (chemin == "/absence") { partieSurTwitch = DateTime.Now.AddMinutes(2); Repondre(flux, "204 No Content", "text/plain", new byte[0], null); return; }
        if (chemin == "/fermeture")
        {
            // Schedules the exit only when no stream is open and the Twitch window has passed;
            // otherwise the /presence finally block sets the exit time.
            if (pagesOuvertes <= 0 && DateTime.Now >= partieSurTwitch)
                arretPrevu = DateTime.Now.AddSeconds(DELAI_ARRET_S);
            Repondre(flux, "204 No Content", "text/plain", new byte[0], null);
            return;
        }
        if (methode == "POST" && chemin == "/quitter")
        {
            Repondre(flux, "204 No Content", "text/plain", new byte[0], null);
            // The 204 is written first so the page gets its reply; BeginInvoke queues quitter on
            // the UI thread without waiting for it.
            if (controleur != null) controleur.BeginInvoke(quitter);
            return;
        }
        Repondre(flux, "404 Not Found", "text/plain", Encoding.UTF8.GetBytes("introuvable"), null);
    }

    /// <summary>
    /// Built by Page() on the first request and reused for the rest of the run.
    /// </summary>
    private static byte[] pageIntegree = null;

    private static byte[] Page()
    {
        // La page porte le jeton du lancement : la fenêtre embarquée peut écrire.
        if (pageIntegree == null)
        {
            // The page is the embedded resource tchat.html; its text is decoded as UTF-8 so the
            // placeholder can be replaced, then encoded again.
            using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream("tchat.html"))
            using (MemoryStream ms = new MemoryStream())
            {
                src.CopyTo(ms);
                pageIntegree = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(ms.ToArray()).Replace("__BT_SECRET__", SECRET));
            }
        }
        return pageIntegree;
    }

    /// <summary>
    /// Build counts days and Revision counts two-second steps from a fixed base. Example: Build 3
    /// and Revision 1800 give three days after the base at 01h00.
    /// </summary>
    private static string Version()
    {
        // Version automatique : jours depuis le 01/01/2000 et secondes / 2 → date de compilation
        Version v = Assembly.GetExecutingAssembly().GetName().Version;
        DateTime debut = new DateTime(2000, 1, 1);
        DateTime moment = debut.AddDays(v.Build).AddSeconds(v.Revision * 2);
        return moment.ToString("dd/MM/yyyy HH'h'mm");
    }

    /// <summary>
    /// Computed once at type initialization, so every /version reply returns the same string.
    /// </summary>
    private static readonly string VERSION = Version();

    private static void Repondre(Stream flux, string statut, string type, byte[] corps, string extra)
    {
        // Every reply carries Content-Length and Connection: close, and Boucle closes the socket
        // after one request; extra must be whole header lines, each ending in CRLF.
        string tete = "HTTP/1.1 " + statut + "\r\nContent-Type: " + type + "\r\nContent-Length: " + corps.Length + "\r\nCache-Control: no-store\r\nConnection: close\r\n" + (extra ?? "") + "\r\n";
        byte[] octets = Encoding.ASCII.GetBytes(tete);
        flux.Write(octets, 0, octets.Length);
        flux.Write(corps, 0, corps.Length);
        flux.Flush();
    }
}
