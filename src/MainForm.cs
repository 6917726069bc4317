/*
 * The main window. Once shown it starts one Updater on the game folder, then a timer polls the
 * updater's public fields a few times a second and shows them; every text goes through Lang.T.
 * Play starts the game and closes, Repair checks every file again, Install asks for a full
 * install, and the language list switches every text at once.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal class MainForm : Form {
	readonly string folder;
	readonly bool updated;
	Updater updater;
	internal readonly Label status = new Label();
	internal readonly Label detail = new Label();
	internal readonly ProgressBar bar = new ProgressBar();
	internal readonly Button play = new Button();
	internal readonly Button repair = new Button();
	internal readonly Button install = new Button();
	internal readonly ComboBox lang = new ComboBox();
	readonly Timer timer = new Timer();

	public MainForm(string folder, bool updated) {
		this.folder = folder;
		this.updated = updated;
		ClientSize = new Size(480, 150);
		FormBorderStyle = FormBorderStyle.FixedSingle;
		MaximizeBox = false;
		status.SetBounds(12, 12, 456, 20);
		detail.SetBounds(12, 36, 456, 20);
		bar.SetBounds(12, 62, 456, 22);
		bar.Maximum = 1000;
		lang.SetBounds(12, 106, 120, 24);
		install.SetBounds(148, 102, 100, 30);
		repair.SetBounds(258, 102, 100, 30);
		play.SetBounds(368, 102, 100, 30);
		lang.DropDownStyle = ComboBoxStyle.DropDownList;
		lang.Items.AddRange(Lang.Name);
		lang.SelectedIndex = Lang.Cur;
		play.Enabled = repair.Enabled = install.Visible = false;
		Controls.AddRange(new Control[] { status, detail, bar, lang, install, repair, play });
		Texts();

		lang.SelectedIndexChanged += delegate(object s, EventArgs e) { Lang.Choose(lang.SelectedIndex); Texts(); };
		play.Click += delegate(object s, EventArgs e) {
			ProcessStartInfo game = new ProcessStartInfo(Path.Combine(folder, Updater.GameExe));
			game.WorkingDirectory = folder;
			Process.Start(game);
			Close();
		};
		repair.Click += delegate(object s, EventArgs e) { updater.Start(true, updated, null); };
		install.Click += delegate(object s, EventArgs e) {
			File.WriteAllText(Path.Combine(folder, Updater.Marker), "");
			updater.Start(false, updated, null);
		};
		timer.Interval = 250;
		timer.Tick += delegate(object s, EventArgs e) { Poll(); };
		Shown += delegate(object s, EventArgs e) {
			updater = new Updater(folder);
			updater.Start(false, updated, null);
			timer.Start();
		};
	}

	void Texts() {
		Text = Lang.T("Lansatorul jocului");
		play.Text = Lang.T("Joacă");
		repair.Text = Lang.T("Repară");
		install.Text = Lang.T("Instalează");
	}

	void Poll() {
		// the new exe is in place: start it and make room
		if (updater.Restart) {
			timer.Stop();
			Process.Start(Application.ExecutablePath, "updated");
			Close();
			return;
		}
		status.Text = Lang.T(updater.Status);
		detail.Text = updater.Detail;
		bar.Value = (int)(Math.Min(1, updater.Progress) * bar.Maximum);
		play.Enabled = updater.Ready && !updater.Busy;
		repair.Enabled = !updater.Busy;
		install.Visible = updater.NeedFull && !updater.Busy && !Updater.IsGame(folder);
	}
}
