/*
 * Stand-in for the patch web server, for development and tests only; a real deployment has its
 * own. It publishes one folder with the launcher's own src/Files.cs: every file becomes an Entry
 * of a list signed with the development key stubs/private.xml, each hosted file is cut by
 * Util.Split into chunks packed by Util.Pack, and the file's chunk plan lists them. It serves at
 * http://127.0.0.1:<port>/client/ the three paths Updater.Get asks for: index.nv, f/<sha> and
 * o/<first two hex digits>/<hash>; anything else is 404.
 *   PatchServer.exe <folder> <port> [--keep PATH]... [--local PATH]...
 * --keep publishes PATH as a Keep entry, --local as one that is not hosted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

public sealed class PatchServer {
	readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
	readonly HttpListener listener = new HttpListener();

	public PatchServer(string folder, ICollection<string> keep, ICollection<string> local) {
		Index idx = new Index { Version = DateTime.UtcNow.ToString("yyyyMMddHHmmss") };
		string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		foreach (string full in Directory.GetFiles(root, "*", SearchOption.AllDirectories)) {
			string rel = full.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
			Entry e = new Entry { Path = rel, Size = new FileInfo(full).Length, Sha = Util.FileSha(full, null), Keep = keep.Contains(rel), Hosted = !local.Contains(rel) };
			idx.Files.Add(e);
			if (!e.Hosted) continue;
			StringBuilder plan = new StringBuilder();
			Util.Split(full, delegate(byte[] b, int o, int n, string h) {
				files["o/" + h.Substring(0, 2) + "/" + h] = Util.Pack(b, o, n);
				plan.Append(h).Append(' ').Append(n).Append('\n');
			});
			files["f/" + e.Sha] = Encoding.ASCII.GetBytes(plan.ToString());
		}
		using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
		using (StreamReader r = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("private.xml"))) {
			rsa.PersistKeyInCsp = false;
			rsa.FromXmlString(r.ReadToEnd());
			files["index.nv"] = Encoding.UTF8.GetBytes(Index.Sign(idx.Body(), rsa));
		}
	}

	public void Start(int port) {
		listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		listener.Start();
		new Thread(delegate() {
			while (true) {
				HttpListenerContext c;
				try { c = listener.GetContext(); } catch (Exception) { return; }
				byte[] body;
				string path = c.Request.Url.AbsolutePath;
				if (path.StartsWith("/client/") && files.TryGetValue(path.Substring(8), out body)) {
					c.Response.ContentLength64 = body.Length;
					try { c.Response.OutputStream.Write(body, 0, body.Length); } catch (Exception) { }
				}
				else c.Response.StatusCode = 404;
				c.Response.Close();
			}
		}) { IsBackground = true }.Start();
	}

	public void Stop() { listener.Close(); }

	static void Main(string[] args) {
		List<string> keep = new List<string>(), local = new List<string>();
		for (int i = 2; i + 1 < args.Length; i += 2) (args[i] == "--keep" ? keep : local).Add(args[i + 1]);
		new PatchServer(args[0], keep, local).Start(int.Parse(args[1]));
		Console.WriteLine("serving " + args[0] + " at http://127.0.0.1:" + args[1] + "/client/");
		Thread.Sleep(Timeout.Infinite);
	}
}
