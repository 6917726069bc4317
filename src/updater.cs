/*
 * Brings a game folder up to date against a signed file list from the server, and reports its
 * state through public fields that a UI thread can poll. Start runs Run on a background thread.
 * Run parses the index and compares each local file by size, then by a cached length-and-time
 * stamp, then by a full SHA, collecting the entries that differ. Fetch downloads only the chunks
 * not already present, using up to four workers, rebuilds each file in the temp folder and checks
 * its hash; Place then moves the results over the old files and records them in the cache. A
 * changed launcher is swapped in by renaming, and Run sets Restart instead of going on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// Keeps the game and this launcher up to date.
internal class Updater {
	public const string GameExe = "Metin2Release.exe";
	public const string SelfExe = "NorveTia.exe";
	public static string Site = "https://patch.example";
	public const string Marker = "nv_instalare";

	/// <summary>
	/// A fraction from 0 to 1, written by the worker threads while a run is in progress.
	/// </summary>
	public double Progress;
	public volatile bool Busy;
	public volatile bool Ready;
	public volatile bool Failed;
	public volatile bool NeedFull;
	public volatile bool Restart;
	public volatile bool Installed;
	/// <summary>
	/// During a batched install, baseDone holds the bytes of lots already placed and grand holds
	/// the bytes of all lots, so progress spans the whole install instead of restarting at each
	/// lot.
	/// </summary>
	bool install;
	long baseDone;
	long grand;
	public DateTime Checked;

	readonly string dir;
	readonly string tmp;
	readonly RSACryptoServiceProvider rsa;
	/// <summary>
	/// Maps a relative path to "length|ticks|sha" and is saved to nv_patch.cache as tab-separated
	/// lines; keys ignore case, as Windows paths do.
	/// </summary>
	readonly Dictionary<string, string> cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

	public volatile string Status = "Caut actualizări…";
	public volatile string Detail = "";

	/// <summary>
	/// Index paths use forward slashes; they are turned into the system's separator (a backslash
	/// on Windows) and rooted at the game folder.
	/// </summary>
	string Full(string rel) { return Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar)); }
	bool HasGame { get { return File.Exists(Full(GameExe)); } }

	public static bool IsGame(string d) {
		return File.Exists(Path.Combine(d, GameExe)) || File.Exists(Path.Combine(d, "pack", "yw_pc.data"));
	}

	public Updater(string dir) {
		this.dir = dir;
		tmp = Path.Combine(dir, "nvtmp");
		// The public key comes from the embedded resource public.xml, and PersistKeyInCsp is
		// false, so it is never stored in a key container.
		rsa = new RSACryptoServiceProvider(new CspParameters(24));
		rsa.PersistKeyInCsp = false;
		using (StreamReader r = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("public.xml"))) rsa.FromXmlString(r.ReadToEnd());
	}

	// repair    — check everything, throw away the cache
	// updated   — we have just put ourselves up to date and restarted
	// done      — called once at the end, on the worker thread
	public void Start(bool repair, bool updated, Action done) {
		// A second call while a run is in progress does nothing.
		if (Busy) return;
		Busy = true;
		Ready = Failed = NeedFull = false;
		Progress = 0;
		Detail = "";
		Status = "Caut actualizări…";
		new Thread(delegate() {
			try { Run(repair, updated); }
			catch (UserError e) { Failed = true; Progress = 0; Status = e.Message; Detail = ""; }
			catch (UnauthorizedAccessException) { Failed = true; Status = "Nu am voie să scriu aici. Mută folderul jocului, de ex. în C:\\NorveTia"; Detail = ""; }
			catch (WebException) { Failed = true; Status = "S-a întrerupt descărcarea. Apasă Repară"; Detail = ""; }
			catch (IOException x) { Failed = true; Detail = "";
				// The low 16 bits of the HRESULT give the Win32 error code; codes 112 and 39 show
				// the disk-full message, and any other code shows the generic write failure.
				int e = Marshal.GetHRForException(x) & 0xFFFF;
				Status = (e == 112 || e == 39) ? "Nu mai este loc pe disc" : "Nu pot scrie fișierele. Închide jocul și apasă Repară"; }
			catch (Exception) { Failed = true; Status = "Actualizarea nu a reușit. Apasă Repară"; Detail = ""; }
			// Busy is cleared before done runs, so done may call Start again.
			Busy = false;
			if (done != null) done();
		}) { IsBackground = true }.Start();
	}

	/// <summary>
	/// Reads the whole response into memory and throws InvalidDataException once more than max
	/// bytes arrive; that exception is not retried. WebException and IOException are retried up to
	/// most attempts, sleeping 700 ms times the attempt number: with most = 4 the waits are 700,
	/// 1400 and 2100 ms, and the fourth failure is rethrown.
	/// </summary>
	byte[] Get(string rel, int max, int most = 4) {
		for (int i = 1; ; i++) {
			try {
				HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Site + "/client/" + rel);
				r.Timeout = 15000;
				r.ReadWriteTimeout = 20000;
				r.UserAgent = "NorveTia/1";
				r.KeepAlive = true;
				using (WebResponse s = r.GetResponse())
				using (Stream b = s.GetResponseStream())
				using (MemoryStream m = new MemoryStream()) {
					byte[] x = new byte[65536]; int n;
					while ((n = b.Read(x, 0, x.Length)) > 0) {
						m.Write(x, 0, n);
						if (m.Length > max) throw new InvalidDataException("prea mare");
					}
					return m.ToArray();
				}
			} catch (Exception e) {
				if (i >= most || !(e is WebException || e is IOException)) throw;
				Thread.Sleep(700 * i);
			}
		}
	}

	/// <summary>
	/// A cheap fingerprint that lets an unchanged file skip re-hashing.
	/// </summary>
	string Stamp(string full) {
		FileInfo f = new FileInfo(full);
		return f.Length + "|" + f.LastWriteTimeUtc.Ticks;
	}

	void LoadCache() {
		cache.Clear();
		try { foreach (string l in File.ReadAllLines(Full("nv_patch.cache"))) {
			// Lines with no tab, or with the tab at position 0, are skipped; a missing or
			// unreadable file leaves the cache empty.
			int i = l.IndexOf('\t'); if (i > 0) cache[l.Substring(0, i)] = l.Substring(i + 1);
		} } catch (Exception) { }
	}

	void SaveCache() {
		StringBuilder b = new StringBuilder();
		foreach (KeyValuePair<string, string> e in cache) b.Append(e.Key).Append('\t').Append(e.Value).Append("\r\n");
		try { File.WriteAllText(Full("nv_patch.cache"), b.ToString()); } catch (Exception) { }
	}

	void Run(bool repair, bool updated) {
		Index idx;
		// The ticks in the query keep an old copy from being served; the response may be at most 4
		// MB and gets two attempts.
		try { idx = Index.Parse(Encoding.UTF8.GetString(Get("index.nv?t=" + DateTime.UtcNow.Ticks, 4 << 20, 2)), rsa); }
		catch (Exception) {
			if (!HasGame) throw new UserError("Nu pot lua lista de fișiere. Verifică internetul");
			// the game is already here — let it be played
			Progress = 1; Ready = true; Failed = true;
			Status = "Nu pot verifica actualizările. Poți intra în joc"; return;
		}
		Checked = DateTime.UtcNow;

		// "Install" was clicked last time and the game is not there — finish that first
		install = !HasGame && File.Exists(Full(Marker));
		// With no install pending, the folder must already look like a game folder; NeedFull tells
		// the UI that a full client is required.
		if (!install && !IsGame(dir)) { NeedFull = true; throw new UserError("Pune NorveTia.exe în folderul jocului, lângă Metin2Release.exe"); }
		LoadCache();
		if (repair) cache.Clear();

		// total covers every file, so files skipped without hashing still advance seen toward it.
		long total = 0; foreach (Entry f in idx.Files) total += f.Size;
		long seen = 0;
		List<Entry> need = new List<Entry>();
		foreach (Entry f in idx.Files) {
			string path = Full(f.Path);
			// The launcher entry is checked against the running program, wherever it is, and the
			// cache is never used for it, so it is hashed on every run.
			bool isSelf = f.Path == SelfExe;
			if (isSelf) path = Application.ExecutablePath;
			if (!File.Exists(path)) { need.Add(f); seen += f.Size; continue; }
			// Keep entries only need to exist; their contents are never compared.
			if (f.Keep) { seen += f.Size; continue; }
			string stamp = Stamp(path);
			if ((new FileInfo(path)).Length != f.Size) { need.Add(f); seen += f.Size; continue; }
			string got;
			if (!isSelf && cache.TryGetValue(f.Path, out got) && got == stamp + "|" + f.Sha) { seen += f.Size; continue; }
			Status = repair ? "Verific toate fișierele…" : "Verific fișierele…";
			string h = Util.FileSha(path, delegate(int k) { seen += k; Progress = (double)seen / total; Detail = string.Format(Lang.T("{0} din {1} MB"), Mb(seen), Mb(total)); });
			// On a mismatch the cache entry is dropped so the next run hashes the file again.
			if (h == f.Sha) cache[f.Path] = stamp + "|" + h; else { need.Add(f); cache.Remove(f.Path); }
		}
		SaveCache();

		// the launcher replaces itself by switching its own file names
		Entry self = need.Find(delegate(Entry x) { return x.Path == SelfExe; });
		// The self-update happens first and ends the run; after the restart, with updated set, the
		// launcher entry is simply dropped.
		if (self != null) {
			need.Remove(self);
			if (!updated) {
				Status = "Actualizez patcherul…";
				string got = Fetch(new List<Entry>(new[] { self }))[0];
				string me = Application.ExecutablePath;
				string old = me + ".old";
				if (File.Exists(old)) File.Delete(old);
				// The running program is renamed to .old and the new file takes its name; if that
				// move fails, the old name is restored before the error is rethrown.
				File.Move(me, old);
				try { File.Move(got, me); }
				catch { File.Move(old, me); throw; }
				Restart = true;
				return;
			}
		}

		// Entries that are not Hosted cannot be downloaded, so the run stops before any download
		// if one of them is needed.
		foreach (Entry f in need) if (!f.Hosted) { NeedFull = true; throw new UserError("Lipsesc fișiere vechi ale jocului. Descarcă din nou clientul de pe site"); }

		if (install) {
			// the game's exe comes last
			need.Sort(delegate(Entry x, Entry y) { return (x.Path == GameExe).CompareTo(y.Path == GameExe); });
			baseDone = 0; grand = 0; foreach (Entry f in need) grand += f.Size;
			// one lot of at most 64 MB at a time
			for (int i = 0; i < need.Count; ) {
				List<Entry> lot = new List<Entry>(); long ls = 0;
				// A lot always takes at least one entry, even one larger than 64 MB. Sizes of 40,
				// 30 and 10 MB give a lot of 40 MB (40 + 30 > 64), then a lot of 30 + 10.
				while (i < need.Count && (lot.Count == 0 || ls + need[i].Size <= (64L << 20))) { ls += need[i].Size; lot.Add(need[i++]); }
				Place(lot, Fetch(lot));
				baseDone += ls;
				// Clearing the temp folder after each lot keeps disk use to about one lot.
				try { Directory.Delete(tmp, true); } catch (Exception) { }
			}
			grand = 0;
			install = false;
			Installed = true;
			try { File.Delete(Full(Marker)); } catch (Exception) { }
		}
		else if (need.Count > 0) {
			List<string> ready = Fetch(need);
			Detail = "";
			// don't overwrite a file that a running game is reading
			while (InUse(need)) { Status = "Închide jocul ca să termin actualizarea"; Thread.Sleep(1000); }
			Status = "Instalez actualizarea…"; Place(need, ready);
		}

		try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch (Exception) { }
		Progress = 1; Detail = ""; Status = "Client actualizat"; Ready = true;
	}

	/// <summary>
	/// ready[i] must be the rebuilt file for l[i]. The attributes are reset so that a read-only
	/// file can be deleted, and the new stamp goes into the cache so the next run skips hashing it.
	/// </summary>
	void Place(List<Entry> l, List<string> ready) {
		for (int i = 0; i < l.Count; i++) {
			string dst = Full(l[i].Path);
			Directory.CreateDirectory(Path.GetDirectoryName(dst));
			if (File.Exists(dst)) { File.SetAttributes(dst, FileAttributes.Normal); File.Delete(dst); }
			File.Move(ready[i], dst);
			cache[l[i].Path] = Stamp(dst) + "|" + l[i].Sha;
		}
		SaveCache();
	}

	// true while one of these files is still held open by someone else
	bool InUse(List<Entry> l) {
		foreach (Entry f in l) {
			if (!File.Exists(Full(f.Path))) continue;
			File.SetAttributes(Full(f.Path), FileAttributes.Normal);
			// Opening with FileShare.None fails with IOException while another process holds the
			// file open.
			try { using (new FileStream(Full(f.Path), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
			catch (IOException) { return true; }
		}
		return false;
	}

	// pulls out what we already have, downloads the rest, saves it and checks the result
	List<string> Fetch(List<Entry> files) {
		// During install, progress carries on across lots, so it is not reset here.
		if (!install) { Progress = 0; Detail = ""; }
		Status = files[0].Path == SelfExe ? "Actualizez patcherul…" : install ? "Descarc jocul…" : "Pregătesc actualizarea…";
		Directory.CreateDirectory(tmp);
		List<List<Chunk>> plans = new List<List<Chunk>>();
		Dictionary<string, Chunk> need = new Dictionary<string, Chunk>();
		List<Dictionary<string, long>> local = new List<Dictionary<string, long>>();

		foreach (Entry f in files) {
			List<Chunk> plan = new List<Chunk>();
			long sum = 0;
			// Each line of the plan holds a 32-hex-digit chunk hash, one separator character and a
			// decimal size. Shorter lines, such as the empty one after a final newline, are
			// skipped.
			foreach (string line in Encoding.ASCII.GetString(Get("f/" + f.Sha, 4 << 20, 4)).Split('\n')) {
				if (line.Length < 34) continue;
				Chunk c = new Chunk { Hash = line.Substring(0, 32), Size = int.Parse(line.Substring(33)) };
				foreach (char q in c.Hash) if (!Uri.IsHexDigit(q)) throw new InvalidDataException("bucata");
				plan.Add(c);
				sum += c.Size;
			}
			// The chunk sizes must add up exactly to the size in the index.
			if (sum != f.Size) throw new InvalidDataException("plan");
			plans.Add(plan);
			Dictionary<string, long> have = new Dictionary<string, long>();
			string path = f.Path == SelfExe ? Application.ExecutablePath : Full(f.Path);
			if (File.Exists(path)) {
				long pos = 0;
				// pos is the running offset, so have maps each local chunk hash to where it starts
				// in the current file; a repeated hash keeps its last offset.
				Util.Split(path, delegate(byte[] b, int o, int n, string k) { have[k] = pos; pos += n; });
			}
			local.Add(have);
			foreach (Chunk c in plan)
				if (!have.ContainsKey(c.Hash) && !File.Exists(Path.Combine(tmp, c.Hash))) need[c.Hash] = c;
		}

		long total = 0; foreach (Chunk c in need.Values) total += c.Size;
		long got = 0;
		object gate = new object();
		Queue<Chunk> queue = new Queue<Chunk>(need.Values);
		Exception err = null;
		Stopwatch sw = Stopwatch.StartNew();
		Status = files[0].Path == SelfExe ? "Actualizez patcherul…" : install ? "Descarc jocul…" : "Descarc actualizarea…";
		// during install the progress also counts the lots already done
		long shift = install ? baseDone : 0;
		long all = install && grand > 0 ? grand : total;
		List<Thread> workers = new List<Thread>();
		// At most four workers, and none at all when nothing needs downloading.
		for (int t = 0; t < 4 && t < need.Count; t++) {
			Thread w = new Thread(delegate() {
				try {
					using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider())
					while (true) {
						Chunk c;
						// After the first error no worker takes a new chunk; workers already
						// downloading finish their current one.
						lock (gate) { if (err != null || queue.Count == 0) return; c = queue.Dequeue(); }
						// Chunks are stored under a folder named by the first two hex digits of
						// the hash; each chunk may be at most 2 MB, and during install it gets 10
						// attempts instead of 4.
						byte[] data = Util.Unpack(Get("o/" + c.Hash.Substring(0, 2) + "/" + c.Hash, 2 << 20, install ? 10 : 4), c.Size);
						if (Util.ChunkHash(sha, data, 0, data.Length) != c.Hash) throw new InvalidDataException("bucata stricata");
						string save = Path.Combine(tmp, c.Hash);
						// Writing to .part and then renaming means a file named by a hash is
						// always complete, and the skip check above ignores a half-written .part.
						File.WriteAllBytes(save + ".part", data);
						File.Move(save + ".part", save);
						lock (gate) {
							got += c.Size;
							Progress = Math.Min(1, (double)(shift + got) / all);
							double s = sw.Elapsed.TotalSeconds;
							// The speed uses only the bytes of this call, not the shift from
							// earlier lots.
							Detail = string.Format(Lang.T("{0} din {1} MB"), Mb(shift + got), Mb(all)) + (s > 1 ? "  ·  " + Mb(got / s) + " MB/s" : "");
						}
					}
				}
				catch (Exception x) { lock (gate) { if (err == null) err = x; } }
			});
			w.IsBackground = true; w.Start(); workers.Add(w);
		}
		foreach (Thread w in workers) w.Join();
		// Network, disk and access errors are rethrown so Start can show its specific messages;
		// any other error means a chunk failed its checks.
		if (err is WebException || err is IOException || err is UnauthorizedAccessException) throw err;
		if (err != null) throw new UserError("Un fișier a venit stricat. Apasă Repară");

		List<string> ready = new List<string>();
		for (int i = 0; i < files.Count; i++) {
			string tmpf = Path.Combine(tmp, "nou" + i);
			string dst = files[i].Path == SelfExe ? Application.ExecutablePath : Full(files[i].Path);
			using (FileStream o = new FileStream(tmpf, FileMode.Create))
			using (FileStream src = File.Exists(dst) ? new FileStream(dst, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete) : null) {
				foreach (Chunk c in plans[i]) {
					byte[] b;
					long p;
					if (src != null && local[i].TryGetValue(c.Hash, out p)) {
						b = new byte[c.Size]; src.Position = p;
						// Read may return fewer bytes than asked, so it loops until the chunk is
						// full or the stream ends.
						for (int r = 0, q; r < b.Length && (q = src.Read(b, r, b.Length - r)) > 0; r += q) { }
					}
					else b = File.ReadAllBytes(Path.Combine(tmp, c.Hash));
					o.Write(b, 0, b.Length);
				}
			}
			// last check, then it's safe to replace the old file
			if (Util.FileSha(tmpf, null) != files[i].Sha) {
				try { Directory.Delete(tmp, true); } catch (Exception) { }
				throw new UserError("Un fișier a venit stricat. Apasă Repară");
			}
			ready.Add(tmpf);
		}
		return ready;
	}

	/// <summary>
	/// Shows one decimal below 100 MB and whole numbers above it: 5,242,880 bytes gives 5.0 and
	/// 209,715,200 bytes gives 200, using the decimal separator of Lang.Culture.
	/// </summary>
	static string Mb(double b) { double v = b / (1 << 20); return v.ToString(b < (1 << 20) * 100 ? "0.0" : "0", Lang.Culture); }
}
