/*
 * Picks the interface language and translates strings through a table loaded from an embedded
 * resource. Init must run first, because it sets the folder that every path property depends on.
 * It weighs the language in the game's settings file, the Windows UI language and whether the
 * install looks new, then records the choice in that file and in a marker file so later starts
 * keep it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

static class Lang
{
    /// <summary>
    /// Code, Name and Page are parallel arrays, so one index selects the language code, its display
    /// name and the code page Save writes.
    /// </summary>
    public static readonly string[] Code = { "ro", "en", "de", "fr", "es", "it", "pt", "pl", "cz", "hu", "tr" };
    public static readonly string[] Name = { "Română", "English", "Deutsch", "Français", "Español",
                                             "Italiano", "Português", "Polski", "Čeština", "Magyar", "Türkçe" };
    // pagina de cod CP1252 e gresita pentru Ł Ą Ę ź
    static readonly int[] Page = { 1250, 1252, 1252, 1252, 1252, 1252, 1252, 1250, 1250, 1250, 1254 };

    /// <summary>
    /// Rows are keyed by their first column, which is also the text returned when Cur is 0.
    /// </summary>
    static readonly Dictionary<string, string[]> table = new Dictionary<string, string[]>();
    public static CultureInfo Culture = CultureInfo.GetCultureInfo("ro");
    static string dir;

    static string Loca { get { return Path.Combine(dir, "loca.cfg"); } }
    static string Mark { get { return Path.Combine(dir, "nv_lang.cfg"); } }
    static bool InGame { get { return Updater.IsGame(dir); } }
    /// <summary>
    /// Index into Code and the column T reads; it is volatile, so every thread sees the latest
    /// choice.
    /// </summary>
    public static volatile int Cur;

    static void Use(int i)
    {
        Cur = i;
        // ceh -> cs: cultura .NET numeste cehul cs
        Culture = CultureInfo.GetCultureInfo(Code[i] == "cz" ? "cs" : Code[i]);
    }

    /// <summary>
    /// Expects "&lt;page&gt; &lt;code&gt;", so "1250 pl" gives 7. A missing file, any other shape
    /// or an unknown code gives -1.
    /// </summary>
    static int FromGame()
    {
        try
        {
            var p = File.ReadAllText(Loca).Trim().Split(' ');
            return p.Length == 2 ? Array.IndexOf(Code, p[1].ToLowerInvariant()) : -1;
        }
        catch (Exception) { return -1; }
    }

    // Limba Windows
    public static int FromWindows(string two)
    {
        if (two == "cs" || two == "sk") two = "cz";
        if (two == "mo") two = "ro"; // moldoveneste
        int i = Array.IndexOf(Code, two);
        // Unknown languages fall back to index 1, so FromWindows always returns a usable index.
        return i < 0 ? 1 : i; // engleza e intotdeauna disponibila
    }

    // instalare proaspata: fara crash-uri si cu cache de patch recent sau lipsa
    static bool Fresh()
    {
        try
        {
            var err = Path.Combine(dir, "syserr");
            var patch = Path.Combine(dir, "nv_patch.cache");
            if (Directory.Exists(err) && Directory.GetFiles(err).Length > 0) return false; // sunt crash-uri deja
            return !File.Exists(patch) || DateTime.UtcNow - File.GetCreationTimeUtc(patch) < TimeSpan.FromHours(1);
        }
        catch (Exception) { return false; }
    }

    public static void Init(string folder)
    {
        dir = folder;
        using (var sr = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("texte.txt"), Encoding.UTF8))
        {
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                var p = line.Split('|');
                if (line.StartsWith("#") || p.Length != Code.Length) continue;
                for (int i = 0; i < p.Length; i++) p[i] = p[i].Trim();
                table[p[0]] = p;
            }
        }
        // The installed UI language is the fallback, and the current UI language replaces it when
        // it can be read.
        int g = FromGame(), w = FromWindows(CultureInfo.InstalledUICulture.TwoLetterISOLanguageName);
        try { w = FromWindows(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName); } catch (Exception) { }

        bool marked = File.Exists(Mark);
        // Index 0 counts the same as no setting here, so a new install whose settings file still
        // says "ro" follows Windows instead.
        bool useWindows = !marked && g <= 0 && Fresh(); // instalare noua cu limba implicita: preferam limba Windows
        Use(useWindows || g < 0 ? w : g);
        // Nothing is written outside the game folder, or once the marker shows the language was
        // already settled.
        if (marked || !InGame) return;
        if (useWindows || g < 0)
        {
            Save();
            return;
        }
        // The game's own choice is kept; only the marker is written so later starts do not
        // override it.
        try { File.WriteAllText(Mark, "1"); }
        catch (Exception) { }
    }

    static void Save()
    {
        // Writes the code page and the code, so Cur 7 gives "1250 pl"; failed writes are ignored.
        try { File.WriteAllText(Loca, Page[Cur] + " " + Code[Cur], Encoding.ASCII); File.WriteAllText(Mark, "1"); }
        catch (Exception) { }
    }

    public static void Choose(int i)
    {
        Use(i);
        if (InGame) Save();
    }

    public static string T(string s)
    {
        // Text after a tab is a format argument: "key\targ" looks up "key", then formats that
        // row's text with arg. An unknown key is formatted and returned as it is.
        int tab = s.IndexOf('\t');
        string arg = tab < 0 ? null : s.Substring(tab + 1);
        string key = tab < 0 ? s : s.Substring(0, tab);
        string[] p;
        if (table.TryGetValue(key, out p)) key = p[Cur];
        return arg == null ? key : string.Format(key, arg);
    }
}
