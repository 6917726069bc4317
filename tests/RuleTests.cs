/*
 * The rules the launcher rests on: the signed file list, chunk packing, content-defined cuts and
 * the mapping of Windows languages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class RuleTests {
	/// <summary>
	/// One 1024-bit key is generated per test class and used both to sign and to check the lists.
	/// </summary>
	static readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider(1024);

	[Fact]
	public void ParseTakesOnlyASignedListWithSafePaths() {
		Index idx = new Index { Version = "7" };
		idx.Files.Add(new Entry { Keep = true, Hosted = false, Size = 5, Sha = new string('a', 64), Path = "pack/a b.txt" });
		string signed = Index.Sign(idx.Body(), key);
		Entry e = Index.Parse(signed, key).Files.Single();
		Assert.True(e.Keep && !e.Hosted && e.Size == 5 && e.Path == "pack/a b.txt");

		// Changing the size from 5 to 6 in the signed text must be refused, so the size is covered
		// by the check.
		Assert.Throws<InvalidDataException>(delegate() { Index.Parse(signed.Replace(" 5 ", " 6 "), key); });
		string other = Index.Sign(idx.Body() + "\n", key);
		// The first line of a list signed for a slightly different body is joined to this body,
		// and Parse must refuse the pair.
		Assert.Throws<InvalidDataException>(delegate() { Index.Parse(other.Substring(0, other.IndexOf('\n')) + signed.Substring(signed.IndexOf('\n')), key); });
		idx.Files[0].Path = "a/../b";
		Assert.Throws<InvalidDataException>(delegate() { Index.Parse(Index.Sign(idx.Body(), key), key); });
		idx.Files[0].Path = "a";
		// A Sha of two characters is refused, while the 64-character one above is taken.
		idx.Files[0].Sha = "ab";
		Assert.Throws<InvalidDataException>(delegate() { Index.Parse(Index.Sign(idx.Body(), key), key); });

		// Each of these is refused: empty, rooted, drive-relative, backslash, reserved characters,
		// empty segments, a trailing slash and dot segments.
		foreach (string p in new string[] { "", "/a", "C:a", "a\\b", "a*", "a?", "a\"", "a<", "a>", "a|", "a//b", "a/", "./a", "a/../b" })
			Assert.False(Index.SafePath(p), p);
	}

	[Fact]
	public void PackRoundTripsAndUnpackRefusesBadSizes() {
		byte[] text = Encoding.ASCII.GetBytes(new string('z', 100000));
		byte[] noise = new byte[100000];
		new Random(3).NextBytes(noise);
		byte[] p = Util.Pack(text, 0, text.Length);
		// The first byte is a flag: 1 when the repetitive text is stored compressed and smaller, 0
		// when noise is stored as is, making it n + 1 bytes long.
		Assert.True(p[0] == 1 && p.Length < text.Length);
		Assert.Equal(text, Util.Unpack(p, text.Length));
		byte[] q = Util.Pack(noise, 10, 5000);
		Assert.True(q[0] == 0 && q.Length == 5001);
		Assert.Equal(noise.Skip(10).Take(5000), Util.Unpack(q, 5000));
		// Unpack refuses any expected size other than the one stored, for example 5001 for 5000
		// raw bytes or 2 << 20 for the compressed 100000 bytes.
		Assert.Throws<InvalidDataException>(delegate() { Util.Unpack(q, 5001); });
		Assert.Throws<InvalidDataException>(delegate() { Util.Unpack(p, 2 << 20); });
	}

	static List<string> Chunks(byte[] data) {
		string f = Path.GetTempFileName();
		File.WriteAllBytes(f, data);
		List<string> h = new List<string>();
		Util.Split(f, delegate(byte[] b, int o, int n, string k) { h.Add(k); });
		File.Delete(f);
		return h;
	}

	[Fact]
	public void SplitKeepsLaterChunksWhenAByteIsInsertedNearTheStart() {
		// One byte inserted at offset 1000 of 3 MB changes only the first chunk; because cuts
		// depend on content, every later chunk keeps its hash.
		byte[] a = new byte[3 << 20];
		new Random(5).NextBytes(a);
		byte[] b = new byte[a.Length + 1];
		Buffer.BlockCopy(a, 0, b, 0, 1000);
		Buffer.BlockCopy(a, 1000, b, 1001, a.Length - 1000);
		List<string> ha = Chunks(a), hb = Chunks(b);
		Assert.True(ha.Count > 3);
		Assert.NotEqual(ha[0], hb[0]);
		Assert.Equal(ha.Skip(1), hb.Skip(1));
	}

	[Fact]
	public void WindowsLanguagesMapToTheList() {
		// Both "cs" and "sk" map to "cz", "mo" maps to "ro", and "ja" falls back to "en".
		Assert.Equal("cz", Lang.Code[Lang.FromWindows("cs")]);
		Assert.Equal("cz", Lang.Code[Lang.FromWindows("sk")]);
		Assert.Equal("ro", Lang.Code[Lang.FromWindows("mo")]);
		Assert.Equal("en", Lang.Code[Lang.FromWindows("ja")]);
	}
}
