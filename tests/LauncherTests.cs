/*
 * Update, repair, install, error messages, the window and the language choice, each run by the
 * program's own classes against the patch server stand-in started in-process on a free loopback
 * port, in temporary folders.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Tests run one at a time because Serve and the error test both set the static Updater.Site, so
/// every Updater in the process fetches from whichever server was set last.
/// </summary>
public class LauncherTests {
	/// <summary>
	/// The fixed seed gives the same sequence of random file contents for the same order of calls,
	/// and all tests share it.
	/// </summary>
	static readonly Random rnd = new Random(7);

	static string Folder() {
		string d = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(d);
		return d;
	}

	static void Write(string dir, string rel, int size) {
		string p = Path.Combine(dir, rel);
		Directory.CreateDirectory(Path.GetDirectoryName(p));
		byte[] b = new byte[size];
		rnd.NextBytes(b);
		File.WriteAllBytes(p, b);
	}

	// the game exe, a few MB in a subfolder and a small file with a space in its name
	static string Published() {
		string pub = Folder();
		// 3 << 20 is 3,145,728 random bytes, large enough to be cut into several chunks; RuleTests
		// expects more than three for a file of this size.
		Write(pub, Updater.GameExe, 5000);
		Write(pub, "pack/yw_pc.data", 3 << 20);
		Write(pub, "a b.txt", 100);
		return pub;
	}

	static string CopyOf(string pub) {
		string game = Folder();
		foreach (string f in Directory.GetFiles(pub, "*", SearchOption.AllDirectories)) {
			// The relative part keeps its leading separator, so plain concatenation turns
			// pub\pack\yw_pc.data into game\pack\yw_pc.data; Path.Combine would treat that rooted
			// part as a whole path.
			Directory.CreateDirectory(Path.GetDirectoryName(game + f.Substring(pub.Length)));
			File.Copy(f, game + f.Substring(pub.Length));
		}
		return game;
	}

	static void AssertSame(string pub, string game) {
		// Only files that exist in the published folder are compared, so extra files in the game
		// folder, such as the cache, do not count.
		foreach (string f in Directory.GetFiles(pub, "*", SearchOption.AllDirectories))
			Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(game + f.Substring(pub.Length)));
	}

	static int FreePort() {
		// Port 0 lets the system pick any free loopback port, which is released again before the
		// patch server binds it.
		TcpListener l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	static PatchServer Serve(string pub, params string[] local) {
		// No path is published as Keep; paths given in local are listed in the signed index but
		// not hosted.
		PatchServer s = new PatchServer(pub, new string[0], local);
		int port = FreePort();
		s.Start(port);
		Updater.Site = "http://127.0.0.1:" + port;
		return s;
	}

	static Updater Run(Updater u, bool repair) {
		ManualResetEvent done = new ManualResetEvent(false);
		// false means this is not the restart after a self-update; the callback wakes the test,
		// which waits at most 120000 ms (two minutes).
		u.Start(repair, false, delegate() { done.Set(); });
		Assert.True(done.WaitOne(120000));
		return u;
	}

	[Fact]
	public void UpdateRebuildsChangedAndMissingFiles() {
		string pub = Published(), game = CopyOf(pub);
		using (FileStream f = new FileStream(Path.Combine(game, "pack", "yw_pc.data"), FileMode.Open)) {
			// Overwriting 300 bytes at offset 1,500,000 changes only the chunks in the middle of
			// the file, and deleting "a b.txt" adds a missing file.
			f.Position = 1500000;
			f.Write(new byte[300], 0, 300);
		}
		File.Delete(Path.Combine(game, "a b.txt"));
		PatchServer s = Serve(pub);
		try {
			Updater u = Run(new Updater(game), false);
			Assert.True(u.Ready);
			Assert.False(u.Failed);
			Assert.Equal("Client actualizat", u.Status);
		}
		finally { s.Stop(); }
		AssertSame(pub, game);
		Assert.True(File.Exists(Path.Combine(game, "nv_patch.cache")));
	}

	[Fact]
	public void RepairRestoresAFileThatTheCacheTakesAsUnchanged() {
		string pub = Published(), game = CopyOf(pub);
		string data = Path.Combine(game, "pack", "yw_pc.data");
		// a whole second, which the file system keeps exactly
		DateTime time = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		// The whole-second time is recorded in the cache on the first run, so the later rewrite
		// can give the file the same time again.
		File.SetLastWriteTimeUtc(data, time);
		PatchServer s = Serve(pub);
		try {
			Updater u = Run(new Updater(game), false);
			byte[] b = File.ReadAllBytes(data);
			// Flipping one byte keeps the size, and resetting the time keeps the cache entry
			// matching; a plain update leaves the corruption, which the assert confirms, and only
			// repair (true) restores it.
			b[2000000] ^= 0xFF;
			File.WriteAllBytes(data, b);
			File.SetLastWriteTimeUtc(data, time);
			Assert.True(Run(u, false).Ready);
			Assert.Equal(b, File.ReadAllBytes(data));
			Assert.True(Run(u, true).Ready);
		}
		finally { s.Stop(); }
		AssertSame(pub, game);
	}

	[Fact]
	public void InstallFillsAnEmptyFolderOnceTheMarkerIsThere() {
		string pub = Published(), game = Folder();
		PatchServer s = Serve(pub);
		try {
			Updater u = Run(new Updater(game), false);
			// An empty folder without the marker fails and asks for the full client, with the game
			// exe named in the status.
			Assert.True(u.NeedFull && u.Failed);
			Assert.Contains(Updater.GameExe, u.Status);
			// This is the same empty marker file that the window's Install button writes; after
			// the install it must be gone.
			File.WriteAllText(Path.Combine(game, Updater.Marker), "");
			Run(u, false);
			Assert.True(u.Installed && u.Ready);
		}
		finally { s.Stop(); }
		AssertSame(pub, game);
		Assert.False(File.Exists(Path.Combine(game, Updater.Marker)));
	}

	[Fact]
	public void ErrorsLetAnInstalledGameBePlayedOrAskForTheFullClient() {
		string pub = Published(), game = CopyOf(pub);
		// Nothing listens on this port: the installed copy stays playable although the check
		// failed, while an empty folder does not.
		Updater.Site = "http://127.0.0.1:" + FreePort();
		Updater u = Run(new Updater(game), false);
		Assert.True(u.Ready && u.Failed);
		u = Run(new Updater(Folder()), false);
		Assert.True(u.Failed);
		Assert.False(u.Ready);

		File.Delete(Path.Combine(game, "a b.txt"));
		// "a b.txt" is deleted locally and listed but not hosted, so it cannot be fetched and the
		// full client is needed.
		PatchServer s = Serve(pub, "a b.txt");
		try { u = Run(new Updater(game), false); }
		finally { s.Stop(); }
		Assert.True(u.NeedFull && u.Failed);
		Assert.False(u.Ready);
	}

	[Fact]
	public void WindowChecksAtOnceAndSwitchesLanguage() {
		string pub = Published(), game = CopyOf(pub);
		PatchServer s = Serve(pub);
		try {
			Lang.Init(game);
			using (MainForm w = new MainForm(game, false)) {
				w.Show();
				// Messages are pumped for up to 600 × 100 ms = 60 s so that Shown starts the
				// updater and the timer's Poll can enable Play.
				for (int i = 0; i < 600 && !w.play.Enabled; i++) { Application.DoEvents(); Thread.Sleep(100); }
				Assert.True(w.play.Enabled);
				// Setting SelectedIndex raises SelectedIndexChanged, which chooses the language
				// and rewrites the texts right away, so the button text can be checked
				// immediately.
				w.lang.SelectedIndex = Array.IndexOf(Lang.Code, "de");
				Assert.Equal("Spielen", w.play.Text);
			}
		}
		finally { s.Stop(); }
	}

	[Fact]
	public void LanguageComesFromTheGameSettingsAndIsSaved() {
		string game = Folder();
		Write(game, Updater.GameExe, 10);
		// The game's setting file holds a number and a language code; after Choose both are
		// rewritten together, as the later assert shows.
		File.WriteAllText(Path.Combine(game, "loca.cfg"), "1250 pl");
		Lang.Init(game);
		Assert.Equal("pl", Lang.Code[Lang.Cur]);
		Assert.True(File.Exists(Path.Combine(game, "nv_lang.cfg")));
		Lang.Choose(Array.IndexOf(Lang.Code, "de"));
		Assert.Equal("1252 de", File.ReadAllText(Path.Combine(game, "loca.cfg")));
		// Text after a tab fills the placeholders, so "{0} MB\t5" becomes "5 MB".
		Assert.Equal("Client ist aktuell", Lang.T("Client actualizat\tx"));
		Assert.Equal("5 MB", Lang.T("{0} MB\t5"));

		// a game folder with no setting follows Windows and records it
		string fresh = Folder();
		Write(fresh, Updater.GameExe, 10);
		Lang.Init(fresh);
		// A folder with no setting gets a loca.cfg whose second word is the code Init picked.
		Assert.Equal(Lang.Code[Lang.Cur], File.ReadAllText(Path.Combine(fresh, "loca.cfg")).Split(' ')[1]);
	}
}
