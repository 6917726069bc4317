/*
 * Starts the launcher from the game folder, the folder its own exe sits in. Lang.Init runs first;
 * the environment variable PATCH_SITE, when set, points the updater at another server, and the
 * argument "updated" tells that the launcher has just replaced its own exe and restarted.
 */
using System;
using System.IO;
using System.Windows.Forms;

static class Program {
	[STAThread]
	static void Main(string[] args) {
		string folder = Path.GetDirectoryName(Application.ExecutablePath);
		Lang.Init(folder);
		string site = Environment.GetEnvironmentVariable("PATCH_SITE");
		if (!string.IsNullOrEmpty(site)) Updater.Site = site;
		Application.Run(new MainForm(folder, Array.IndexOf(args, "updated") >= 0));
	}
}
