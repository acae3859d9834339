/*
 * A game launcher that checks for an update when its window opens, downloads and verifies the
 * patch zip, extracts it into the client folder and then starts the client. Work runs on a
 * background thread and reaches the label and progress bar only through Ui, which posts delegates
 * to the UI thread. Before that, FixIcon repairs the icon file, the shortcuts and the per-user
 * uninstall entries. After the update step, whether it succeeded or not, ApplySoundDefaults edits
 * the client options file and SelfUpdate swaps in a newer launcher executable.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

class Launcher : Form
{
    /// <summary>
    /// Space-separated base URLs come from LAUNCHER_BASES when that variable is set, otherwise from
    /// the built-in list. Each base needs a trailing slash, because file names are appended to it
    /// directly.
    /// </summary>
    private static readonly string[] BASES = Environment.GetEnvironmentVariable("LAUNCHER_BASES") != null
        ? Environment.GetEnvironmentVariable("LAUNCHER_BASES").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
        : new string[] {
        "https://updates.example/downloads/",
        "https://mirror.example/downloads/"
    };
    /// <summary>
    /// Work overwrites this with the first base whose version.json downloads, so the patch comes
    /// from the same mirror as the manifest.
    /// </summary>
    private static string BASE = BASES[0];
    private static string Dir = AppDomain.CurrentDomain.BaseDirectory;
    private Label lbl;
    private ProgressBar bar;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, int flags, IntPtr a, IntPtr b);

    /// <summary>
    /// Ensures the client options file exists by copying the bundled default if it is missing. It
    /// then forces the listed sound settings to fixed values, editing the text with regexes rather
    /// than parsing JSON. Every failure is swallowed, so a broken options file never stops the
    /// launch.
    /// </summary>
    private static void ApplySoundDefaults()
    {
        try
        {
            string json = Path.Combine(Dir, "client", "conf", "clientoptions.json");
            string defaults = Path.Combine(Dir, "client", "_launcher", "clientoptions.default.json");
            if (!File.Exists(json) && File.Exists(defaults))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(json));
                File.Copy(defaults, json);
            }
            if (!File.Exists(json)) return;
            string raw = File.ReadAllText(json);
            // Clears one specific placeholder login email, keeping the key and the whitespace
            // captured in group 1.
            string updated = Regex.Replace(raw, "(\"loginEmailAddress\"\\s*:\\s*)\"test@gmail\\.com\"", "${1}\"\"");
            string[,] values = new string[,] {
                {"soundMasterVolume","63"}, {"soundMasterVolumeOld","63"}, {"soundMusicVolume","68"},
                {"soundAnthemEnabled","true"}, {"soundAmbienceVolume","72"}, {"soundItemsVolume","71"},
                {"soundEatingEnabled","true"}, {"soundMoveItemEnabled","true"},
                {"soundEventsVolume","72"}, {"usedSoundDevice","\"auto\""}
            };
            for (int i = 0; i < values.GetLength(0); i++)
            {
                // Matches the key and its value, which is either a quoted string or a bare run up
                // to a comma, newline or brace. For example, "soundMusicVolume": 50, becomes
                // "soundMusicVolume": 68, with the comma left in place.
                Regex current = new Regex("(\"" + values[i,0] + "\"\\s*:\\s*)(\"[^\"]*\"|[^,\\r\\n}]+)");
                if (current.IsMatch(updated))
                    updated = current.Replace(updated, "${1}" + values[i,1]);
                else
                {
                    // The lookahead's optional group 1 succeeds only when the options object is
                    // empty. In that case the inserted line gets no trailing comma; otherwise a
                    // comma separates it from the first existing entry.
                    Match options = Regex.Match(updated, "\"options\"\\s*:\\s*\\{(?=(\\s*\\})?)");
                    if (options.Success)
                        updated = updated.Insert(options.Index + options.Length, "\n        \"" + values[i,0] + "\": " + values[i,1] + (options.Groups[1].Success ? "" : ","));
                }
            }
            // Writes only when something changed, and keeps a backup of the previous text first. A
            // failed backup does not block the write.
            if (updated != raw)
            {
                try { File.Copy(json, json + ".bak-launcher", true); } catch { }
                File.WriteAllText(json, updated);
            }
        }
        catch { }
    }

    /// <summary>
    /// Compares two files byte by byte. Any read error, including a missing file, counts as
    /// different, so callers copy when the target does not exist.
    /// </summary>
    private static bool SameFile(string a, string b)
    {
        try
        {
            byte[] x = File.ReadAllBytes(a), y = File.ReadAllBytes(b);
            if (x.Length != y.Length) return false;
            for (int i = 0; i < x.Length; i++) if (x[i] != y[i]) return false;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Late-bound COM call through reflection. An empty argument list is passed as null, which
    /// property getters and no-argument methods need.
    /// </summary>
    private static object Com(object o, string name, System.Reflection.BindingFlags f, params object[] a)
    {
        return o.GetType().InvokeMember(name, f, null, o, a.Length == 0 ? null : a);
    }

    /// <summary>
    /// Copies the bundled icon into the install folder and mirrors it onto the legacy icon file if
    /// present. It then renames or re-icons shortcuts that launch this executable and updates the
    /// per-user uninstall entries. The shell is notified only if something actually changed.
    /// </summary>
    private static void FixIcon()
    {
        bool changed = false;
        try
        {
            string ico = Path.Combine(Dir, "elrefen.ico");
            string src = Path.Combine(Dir, "client", "_launcher", "elrefen.ico");
            if (File.Exists(src) && !SameFile(src, ico))
            {
                File.Copy(src, ico, true);
                changed = true;
            }
            if (!File.Exists(ico)) return;
            string oldIco = Path.Combine(Dir, "midetec.ico");
            if (File.Exists(oldIco) && !SameFile(ico, oldIco))
            {
                try { File.Copy(ico, oldIco, true); changed = true; } catch { }
            }
            string exe = Path.GetFullPath(Application.ExecutablePath);
            string iconLocation = ico + ",0";
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = t == null ? null : Activator.CreateInstance(t);
            if (shell != null)
            {
                // Desktop and Start Menu folders for both the current user and all users are
                // scanned.
                Environment.SpecialFolder[] roots = new Environment.SpecialFolder[] {
                    Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory,
                    Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms,
                    Environment.SpecialFolder.StartMenu
                };
                foreach (Environment.SpecialFolder root in roots)
                {
                    string folderPath;
                    try { folderPath = Environment.GetFolderPath(root); } catch { continue; }
                    if (string.IsNullOrEmpty(folderPath)) continue;
                    // The first two rows rename legacy shortcuts, at the top level or in their own
                    // subfolder. The last two have equal old and new paths, so they only update
                    // the icon. After a rename, the new shortcut is met again by a later row and
                    // skipped, because its icon already matches.
                    string[,] shortcutPairs = new string[,] {
                        {Path.Combine(folderPath, "Midetec.lnk"), Path.Combine(folderPath, "ElreFen.lnk")},
                        {Path.Combine(folderPath, "Midetec\\Midetec.lnk"), Path.Combine(folderPath, "ElreFen\\ElreFen.lnk")},
                        {Path.Combine(folderPath, "ElreFen.lnk"), Path.Combine(folderPath, "ElreFen.lnk")},
                        {Path.Combine(folderPath, "ElreFen\\ElreFen.lnk"), Path.Combine(folderPath, "ElreFen\\ElreFen.lnk")}
                    };
                    for (int si = 0; si < shortcutPairs.GetLength(0); si++)
                    {
                        string oldPath = shortcutPairs[si,0];
                        string newPath = shortcutPairs[si,1];
                        try
                        {
                            if (!File.Exists(oldPath)) continue;
                            object old = Com(shell, "CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, oldPath);
                            string target = (string)Com(old, "TargetPath", System.Reflection.BindingFlags.GetProperty);
                            // Shortcuts are left alone unless their target resolves to this
                            // executable, compared case-insensitively.
                            if (string.IsNullOrEmpty(target) || !string.Equals(Path.GetFullPath(target), exe, StringComparison.OrdinalIgnoreCase)) continue;
                            if (!string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(newPath));
                                object sc = Com(shell, "CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, newPath);
                                Com(sc, "TargetPath", System.Reflection.BindingFlags.SetProperty, exe);
                                Com(sc, "WorkingDirectory", System.Reflection.BindingFlags.SetProperty, Path.GetDirectoryName(exe));
                                Com(sc, "IconLocation", System.Reflection.BindingFlags.SetProperty, iconLocation);
                                Com(sc, "Description", System.Reflection.BindingFlags.SetProperty, "ElreFen");
                                Com(sc, "Save", System.Reflection.BindingFlags.InvokeMethod);
                                string oldDir = Path.GetDirectoryName(oldPath);
                                bool oldIsInSubfolder = !string.Equals(oldDir, folderPath, StringComparison.OrdinalIgnoreCase);
                                string oldUninstall = Path.Combine(oldDir, "Desinstalar.lnk");
                                // An uninstall shortcut beside a legacy subfolder shortcut moves
                                // to the new subfolder, so the old folder can be emptied.
                                if (oldIsInSubfolder && File.Exists(oldUninstall))
                                {
                                    try
                                    {
                                        File.Copy(oldUninstall, Path.Combine(Path.GetDirectoryName(newPath), "Desinstalar.lnk"), true);
                                        File.Delete(oldUninstall);
                                    }
                                    catch { }
                                }
                                File.Delete(oldPath);
                                if (oldIsInSubfolder)
                                {
                                    // Directory.Delete without recursion fails if anything else
                                    // remains, and that failure is ignored.
                                    try { Directory.Delete(oldDir); } catch { }
                                }
                                changed = true;
                                continue;
                            }
                            string currentIcon = (string)Com(old, "IconLocation", System.Reflection.BindingFlags.GetProperty);
                            if (string.Equals(currentIcon, iconLocation, StringComparison.OrdinalIgnoreCase)) continue;
                            Com(old, "IconLocation", System.Reflection.BindingFlags.SetProperty, iconLocation);
                            Com(old, "Save", System.Reflection.BindingFlags.InvokeMethod);
                            changed = true;
                        }
                        catch { }
                    }
                }
            }
            string[] uninstallKeys = new string[] { "Midetec", "ElreFen" };
            foreach (string key in uninstallKeys)
            {
                try
                {
                    using (Microsoft.Win32.RegistryKey reg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + key, true))
                    {
                        if (reg == null) continue;
                        if (!string.Equals(reg.GetValue("DisplayIcon") as string, ico, StringComparison.OrdinalIgnoreCase))
                        {
                            reg.SetValue("DisplayIcon", ico);
                            changed = true;
                        }
                        if (!string.Equals(reg.GetValue("DisplayName") as string, "ElreFen 15.25"))
                        {
                            reg.SetValue("DisplayName", "ElreFen 15.25");
                            changed = true;
                        }
                        // A changed Publisher alone does not set the flag, so it triggers no shell
                        // notification.
                        if (!string.Equals(reg.GetValue("Publisher") as string, "ElreFen")) reg.SetValue("Publisher", "ElreFen");
                    }
                }
                catch { }
            }
        }
        catch { }
        if (changed) { try { SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); } catch { } }
    }

    // Troca o proprio executavel pela versao nova baixada no patch.
    private static void SelfUpdate()
    {
        try
        {
            string exe = Application.ExecutablePath;
            string name = Path.GetFileNameWithoutExtension(exe);
            // The running executable is renamed to this path rather than overwritten. The leftover
            // is deleted by the cleanup loop below on a later start.
            string old = Path.Combine(Dir, name + ".old.exe");
            string[] stale = new string[] { old, Path.Combine(Dir, "Midetec.old.exe"), Path.Combine(Dir, "ElreFen.old.exe") };
            foreach (string file in stale)
            {
                if (File.Exists(file)) { try { File.Delete(file); } catch { } }
            }
            string src = Path.Combine(Dir, "client", "_launcher", "ElreFen.exe");
            if (!File.Exists(src)) src = Path.Combine(Dir, "client", "_launcher", "Midetec.exe");
            if (!File.Exists(src)) return;
            // The installed launcher is replaced only if the bundled copy differs in length or in
            // any byte.
            byte[] a = File.ReadAllBytes(exe), b = File.ReadAllBytes(src);
            bool same = a.Length == b.Length;
            if (same) for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) { same = false; break; }
            if (same) return;
            File.Move(exe, old);
            File.Copy(src, exe, true);
            try { SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); } catch { }
        }
        catch { }
    }

    private static string LocalVersion()
    {
        string f = Path.Combine(Dir, "version.txt");
        // A missing version.txt yields "0". Work compares versions by string inequality, not
        // order, so any different remote version triggers a patch.
        return File.Exists(f) ? File.ReadAllText(f).Trim() : "0";
    }

    /// <summary>
    /// Returns the first string value for the key, or null if the key is absent or its value is not
    /// quoted. For example, "version": "15.26" gives 15.26, while "version": 15 gives null.
    /// </summary>
    private static string JsonString(string json, string key)
    {
        Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : null;
    }

    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new Launcher());
    }

    private Launcher()
    {
        Text = "ElreFen - Launcher";
        Width = 420; Height = 130;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        lbl = new Label() { Left = 12, Top = 12, Width = 380, Text = "Verificando atualizacoes..." };
        bar = new ProgressBar() { Left = 12, Top = 40, Width = 380, Height = 22 };
        Controls.Add(lbl); Controls.Add(bar);
        // Runs on the UI thread once the window is visible. FixIcon finishes before the worker
        // starts, and the background flag keeps the worker from holding the process open.
        Shown += delegate
        {
            FixIcon();
            new Thread(Work) { IsBackground = true }.Start();
        };
    }

    /// <summary>
    /// BeginInvoke posts to the UI thread without waiting. Errors are ignored, for example once the
    /// form is closed.
    /// </summary>
    private void Ui(Action a) { try { BeginInvoke(a); } catch { } }
    private void Status(string s) { Ui(delegate { lbl.Text = s; }); }

    private void Work()
    {
        try
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            WebClient wc = new WebClient();
            wc.Headers.Add("User-Agent", "ElreFenLauncher/1.6");
            string json = null; Exception last = null;
            foreach (string candidateBase in BASES)
            {
                try
                {
                    // The ticks query parameter makes each request URL unique. Bases are tried in
                    // order, and the last error is kept for the status text.
                    json = wc.DownloadString(candidateBase + "version.json?t=" + DateTime.UtcNow.Ticks);
                    BASE = candidateBase;
                    break;
                }
                catch (Exception ex) { last = ex; }
            }
            if (json == null) throw last ?? new Exception("sem conexao");
            string ver = JsonString(json, "version"), patch = JsonString(json, "patch"), sum = JsonString(json, "sha256");
            if (ver != null && patch != null && ver != LocalVersion())
            {
                Status("Baixando atualizacao " + ver + "...");
                string tmp = Path.Combine(Path.GetTempPath(), "elrefen_patch.zip");
                // The async download raises progress events for the bar, while this thread blocks
                // on the event until the completion callback records any error.
                ManualResetEvent done = new ManualResetEvent(false);
                Exception err = null;
                WebClient wcd = new WebClient();
                wcd.Headers.Add("User-Agent", "ElreFenLauncher/1.6");
                wcd.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e)
                {
                    Ui(delegate { bar.Value = e.ProgressPercentage; });
                };
                wcd.DownloadFileCompleted += delegate(object s, AsyncCompletedEventArgs e) { err = e.Error; done.Set(); };
                wcd.DownloadFileAsync(new Uri(BASE + patch), tmp);
                done.WaitOne();
                if (err != null) throw err;
                if (!string.IsNullOrEmpty(sum))
                {
                    using (SHA256 sha = SHA256.Create())
                    using (FileStream fs = File.OpenRead(tmp))
                    {
                        // BitConverter produces uppercase hex with dashes; both sides are
                        // lowercased before comparing. A missing or empty sha256 skips the check.
                        string h = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                        if (h != sum.ToLowerInvariant()) throw new Exception("Checksum da atualizacao invalido.");
                    }
                }
                Status("Aplicando atualizacao " + ver + "...");
                string clientDir = Path.Combine(Dir, "client");
                using (ZipArchive zip = ZipFile.OpenRead(tmp))
                {
                    int doneCount = 0, total = zip.Entries.Count;
                    foreach (ZipArchiveEntry e in zip.Entries)
                    {
                        doneCount++;
                        string dest = Path.GetFullPath(Path.Combine(clientDir, e.FullName));
                        // Entries whose resolved path falls outside the client folder are skipped.
                        // Names ending in a slash are directories.
                        if (!dest.StartsWith(Path.GetFullPath(clientDir), StringComparison.OrdinalIgnoreCase)) continue;
                        if (e.FullName.EndsWith("/")) { Directory.CreateDirectory(dest); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        e.ExtractToFile(dest, true);
                        // For example, after 3 of 8 entries the bar shows 3*100/8 = 37.
                        int p = total == 0 ? 100 : (doneCount * 100 / total);
                        Ui(delegate { bar.Value = p; });
                    }
                }
                File.Delete(tmp);
                // version.txt is written only after every entry is extracted. A failure mid-patch
                // leaves the old version, so the next start retries.
                File.WriteAllText(Path.Combine(Dir, "version.txt"), ver);
            }
            Status("Cliente atualizado (" + LocalVersion() + "). Iniciando...");
        }
        catch (Exception ex)
        {
            Status("Sem atualizacao (" + ex.Message + "). Iniciando...");
            Thread.Sleep(1500);
        }
        ApplySoundDefaults();
        // The new launcher takes effect only on the next start, since this process keeps running
        // the old code.
        SelfUpdate(); // aplica launcher novo para a PROXIMA abertura
        try
        {
            string exe = Path.Combine(Dir, "client", "bin", "client.exe");
            ProcessStartInfo psi = new ProcessStartInfo(exe);
            psi.WorkingDirectory = Path.GetDirectoryName(exe);
            psi.UseShellExecute = true;
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            Ui(delegate { MessageBox.Show("Nao foi possivel iniciar o client: " + ex.Message, "ElreFen"); });
            // Delays the close request so the error message can be shown first.
            Thread.Sleep(4000);
        }
        Ui(delegate { Close(); });
    }
}
