/*
 * Builds, signs, verifies and parses the file list, and splits files into content-defined chunks
 * for transfer. Index.Body serializes the list, Sign puts a base64 RSA signature line in front of
 * it, and Parse checks that signature before it trusts any line. Util.Split streams a file through
 * a gear rolling hash and passes each chunk and its short hash to a callback. Pack and Unpack wrap
 * each chunk with a one-byte header that marks it as stored or deflated. FileSha gives the 64-hex
 * whole-file digest that Parse requires in every entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

sealed class Chunk { public string Hash; public int Size; }
sealed class Entry { public bool Keep; public bool Hosted; public long Size; public string Sha, Path; }
sealed class Index
{
    public string Version = "";
    public List<Entry> Files = new List<Entry>();

    // Linia de fisier are 4 campuri: path-ul, ultimul, poate contine spatii.
    public string Body()
    {
        var sb = new StringBuilder("NV1 " + Version + "\n");
        foreach (var f in Files)
            sb.Append(f.Keep ? 'k' : 'f').Append(f.Hosted ? 'h' : '-').Append(' ')
              .Append(f.Size).Append(' ').Append(f.Sha).Append(' ').Append(f.Path).Append('\n');
        return sb.ToString();
    }

    // pachetul semnat = semnatura (base64, o linie) + corpul
    public static string Sign(string body, RSACryptoServiceProvider rsa)
    {
        // The "NVINDEX\n" prefix must match the one in Parse exactly, or every signature will fail
        // to verify.
        var sig = rsa.SignData(Encoding.UTF8.GetBytes("NVINDEX\n" + body), "SHA256");
        return Convert.ToBase64String(sig) + "\n" + body;
    }

    public static Index Parse(string text, RSACryptoServiceProvider rsa)
    {
        // Everything before the first newline is taken as the signature; the rest is the body
        // exactly as it was signed.
        int cut = text.IndexOf('\n');
        if (cut < 0) throw new InvalidDataException("lista");
        var body = text.Substring(cut + 1);
        if (!rsa.VerifyData(Encoding.UTF8.GetBytes("NVINDEX\n" + body), "SHA256",
                            Convert.FromBase64String(text.Substring(0, cut).Trim())))
            throw new InvalidDataException("semnatura");
        var l = body.Split('\n');
        if (!l[0].StartsWith("NV1 ")) throw new InvalidDataException("versiune");
        var idx = new Index { Version = l[0].Substring(4) };
        for (int i = 1; i < l.Length; i++)
        {
            // The newline that Body writes after the last entry produces a final empty element,
            // which is skipped here.
            if (l[i].Length == 0) continue;
            // The split is limited to four parts so that spaces inside the path stay in f[3]; a
            // line with fewer fields throws, and that exception ends the whole parse.
            var f = l[i].Split(new char[] { ' ' }, 4);
            var e = new Entry { Keep = f[0][0] == 'k', Hosted = f[0][1] == 'h', Size = long.Parse(f[1]), Sha = f[2], Path = f[3] };
            if (!SafePath(e.Path) || e.Sha.Length != 64) throw new InvalidDataException("cale");
            idx.Files.Add(e);
        }
        return idx;
    }

    /// <summary>
    /// Rejects empty paths, paths with a leading slash, and paths with a drive colon, a backslash
    /// or wildcard characters. It also rejects empty, "." and ".." segments, so "a//b", "a/" and
    /// "a/../b" all fail.
    /// </summary>
    public static bool SafePath(string p)
    {
        if (p.Length == 0 || p[0] == '/' || p.IndexOfAny(new char[]{':','\\','*','?','"','<','>','|'}) >= 0) return false;
        foreach (string s in p.Split('/')) if (s == "" || s == "." || s == "..") return false;
        return true;
    }
}

static class Util
{
    /// <summary>
    /// Min and Max bound every chunk except the last, which may be shorter than Min.
    /// </summary>
    const int Min = 64 * 1024, Max = 1024 * 1024;
    const ulong Mask = ((1UL << 18) - 1) << 40; // medie chunk ~256 KB

    // Tabela amestec (splitmix64). CDC-ul e peste continut necomprimat.
    static readonly ulong[] Gear = MakeGear();
    static ulong[] MakeGear()
    {
        var t = new ulong[256];
        ulong x = 5651845409211051621UL;
        for (int i = 0; i < 256; i++)
        {
            x += 0x9E3779B97F4A7C15UL;
            ulong z = x;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            t[i] = z ^ (z >> 31);
        }
        return t;
    }

    /// <summary>
    /// Only the first n bytes are converted, two lowercase hex characters each.
    /// </summary>
    public static string Hex(byte[] b, int n)
    {
        var sb = new StringBuilder(n * 2);
        for (int i = 0; i < n; i++) sb.Append(b[i].ToString("x2"));
        return sb.ToString();
    }

    public static string ChunkHash(SHA256 sha, byte[] b, int off, int len)
    {
        // Keeps 16 of the 32 SHA-256 bytes, so each chunk id is 32 hex characters.
        return Hex(sha.ComputeHash(b, off, len), 16);
    }

    // FastCDC (gear hash): un punct de taiere la fiecare ~256 KB cu vecini
    // mereu in 64K-1M. Un byte adaugat in mijloc nu desincronizeaza urmatoarea
    // bucata — limita fixa taia in fata tuturor datelor ulterioare.
    public static void Split(string file, Action<byte[], int, int, string> cb)
    {
        // The shared read and delete flags let the file be hashed while another process still has
        // it open.
        using (var sha = new SHA256CryptoServiceProvider())
        using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete, Min))
        {
            // The buffer holds four times Max, so a refill always leaves at least one full Max
            // window ready to scan.
            var buf = new byte[Max * 4]; int have = 0, from = 0; bool eof = false;
            while (true)
            {
                // Once less than Max is left and the file is not fully read, the unread tail moves
                // to the front and the buffer is filled again.
                if (!eof && have - from < Max)
                {
                    Buffer.BlockCopy(buf, from, buf, 0, have - from);
                    have -= from; from = 0;
                    while (have < buf.Length)
                    {
                        int n = fs.Read(buf, have, buf.Length - have);
                        if (n <= 0) { eof = true; break; }
                        have += n;
                    }
                }
                int avail = have - from;
                if (avail == 0) break;
                // The default is the largest chunk allowed; when fewer than Min bytes remain, they
                // go out whole as the last chunk without any scan.
                int cut = Math.Min(avail, Max);
                if (avail > Min)
                {
                    ulong h = 0;
                    // No cut is tested before Min. Each step shifts older bytes out, so only
                    // recent bytes reach the masked bits 40 to 57. With 18 bits tested, a match
                    // comes about once in 262144 bytes.
                    for (int i = Min; i < cut; i++)
                    {
                        h = (h << 1) + Gear[buf[from + i]];
                        if ((h & Mask) == 0) { cut = i + 1; break; }
                    }
                }
                // The callback gets a view into the reused buffer, so it must use or copy the
                // bytes before it returns; a later refill overwrites them.
                cb(buf, from, cut, ChunkHash(sha, buf, from, cut));
                from += cut;
            }
        }
    }

    public static string FileSha(string file, Action<int> progress)
    {
        using (var sha = new SHA256CryptoServiceProvider())
        using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete, 4096, FileOptions.SequentialScan))
        {
            int n; var buf = new byte[Max];
            while ((n = fs.Read(buf, 0, buf.Length)) > 0)
            {
                sha.TransformBlock(buf, 0, n, null, 0);
                if (progress != null) progress(n);
            }
            // Finishing with an empty block completes the hash, and the result is 64 hex
            // characters, the length Parse requires.
            sha.TransformFinalBlock(buf, 0, 0);
            return Hex(sha.Hash, 32);
        }
    }

    // byte 0: 0 = stocat, 1 = deflate
    public static byte[] Pack(byte[] b, int off, int len)
    {
        using (var ms = new MemoryStream())
        {
            ms.WriteByte(1);
            // leaveOpen keeps ms readable after the DeflateStream is disposed, and disposing it
            // flushes the last compressed bytes.
            using (var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionLevel.Optimal, true))
                ds.Write(b, off, len);
            // The size counted here includes the header byte. If len=1000 compresses to 1200, the
            // chunk is stored instead as 1001 bytes.
            if (ms.Length < len) return ms.ToArray();
        }
        // A new array starts zeroed, so its first byte is already the stored marker 0.
        var raw = new byte[len + 1];
        Buffer.BlockCopy(b, off, raw, 1, len);
        return raw;
    }

    public static byte[] Unpack(byte[] b, int size)
    {
        // No chunk from Split is larger than Max, so anything claiming more is refused. Any header
        // byte other than 1 is read as stored data.
        if (b.Length < 1 || size < 0 || size > Max) throw new InvalidDataException("bucata");
        var o = new byte[size];
        using (var src = new MemoryStream(b, 1, b.Length - 1))
        using (Stream d = b[0] == 1 ? (Stream)new System.IO.Compression.DeflateStream(src, System.IO.Compression.CompressionMode.Decompress) : src)
        {
            int n, got = 0;
            while (got < size && (n = d.Read(o, got, size - got)) > 0) got += n;
            // A stream that ends before size bytes have been read throws rather than return a
            // partly filled buffer.
            if (got != size) throw new InvalidDataException("bucata scurta");
        }
        return o;
    }
}
