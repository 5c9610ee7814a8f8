/*
 * Builds a new copy of a DATA1 archive mostly from blocks of the local copy, downloading only the
 * missing blocks as HTTP ranges. Index hashes each block listed in the local file's table. Build
 * fetches a gzip block list for the new file, marks each block as a local copy or a download,
 * merges neighbouring spans, and writes the staged file in order. Build returns false when the
 * local file is not recognized or a block update would save too little, and the caller then
 * downloads the whole file.
 */
using System;
using System.Net;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;

class Delta
{
    /// <summary>
    /// A span of output: pos is where to copy from in the local file, or negative when the bytes
    /// must be downloaded; len is its length.
    /// </summary>
    class Part
    {
        public long pos;
        public long len;
    }

    static Comparison<Part> byPosition = delegate(Part x, Part y) { return x.pos.CompareTo(y.pos); };
    static string hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// Moves exactly count bytes, throwing EndOfStreamException if the source ends early; report
    /// receives each chunk's size.
    /// </summary>
    static void copy(Stream s, Stream d, long count, byte[] buf, Action<int> report)
    {
        while (count > 0)
        {
            int n = s.Read(buf, 0, (int)Math.Min(buf.Length, count));
            if (n <= 0) throw new EndOfStreamException();
            d.Write(buf, 0, n);
            count -= n;
            if (report != null) report(n);
        }
    }

    // Dictionary of the local DATA1 file's blocks, keyed by SHA-256.
    static Dictionary<string, long> Index(FileStream src, byte[] buf)
    {
        var index = new Dictionary<string, long>();
        var r = new BinaryReader(src);
        // Layout read here: the seven-byte tag DATA1.0 at the start, an entry count at offset 50,
        // and 304-byte entries from offset 54 whose start and length sit at bytes 260 and 264;
        // null makes Build return false.
        if (src.Length < 54 || Encoding.ASCII.GetString(r.ReadBytes(7)) != "DATA1.0") return null;
        src.Position = 50;
        int n = r.ReadInt32();
        if (n <= 0 || n > 100000 || 54 + n * 304 > src.Length) return null;
        var direct = new List<Part>();
        for (int i = 0; i < n; i++)
        {
            src.Position = 54 + 304L * i + 260;
            long pos = r.ReadUInt32(), len = r.ReadUInt32();
            if (pos + len > src.Length) return null;
            direct.Add(new Part { pos = pos, len = len });
        }
        // After sorting by start, each block must begin at or after the end of the one before, the
        // first after the last table entry read, so overlapping entries give null.
        direct.Sort(byPosition);
        long prev = src.Position;
        using (var h = SHA256.Create()) foreach (var p in direct)
        {
            if (p.pos < prev) return null;
            prev = p.pos + p.len;
            src.Position = p.pos;
            long left = p.len;
            h.Initialize();
            while (left > 0)
            {
                int c = src.Read(buf, 0, (int)Math.Min(buf.Length, left));
                if (c == 0) throw new EndOfStreamException();
                h.TransformBlock(buf, 0, c, buf, 0);
                left -= c;
            }
            h.TransformFinalBlock(buf, 0, 0);
            // Blocks with identical contents share a key and the later position wins, which is
            // harmless because the bytes are the same.
            index[hex(h.Hash)] = p.pos;
        }
        return index;
    }

    static string size(long n)
    {
        if (n >= 1048576) return (n / 1048576.0).ToString("0.00") + " MB";
        return (n / 1024.0).ToString("0.0") + " KB";
    }

    public static bool Build(string url, string path, string stage, PatchFile f, Action<string, int> show)
    {
        // A block index that is empty or larger than 42,000,000 bytes skips the block route.
        if (f.blocks.bytes <= 0 || f.blocks.bytes > 42000000) return false;
        byte[] buf = new byte[262144];
        using (FileStream src = File.OpenRead(path))
        {
            show("比对本地资源 " + f.path, 0);
            Dictionary<string, long> local = Index(src, buf);
            if (local == null) return false;
            byte[] data; using (var c = new WebClient()) data = c.DownloadData(url + ".blocks");
            // The block index must match the manifest's length and hash exactly; a mismatch throws
            // instead of falling back.
            using (var h = SHA256.Create()) if (data.Length != f.blocks.bytes || hex(h.ComputeHash(data)) != f.blocks.sha)
                throw new InvalidDataException("差异索引校验失败");
            using (var gzip = new BinaryReader(new GZipStream(new MemoryStream(data), CompressionMode.Decompress)))
            {
                if (gzip.ReadInt32() != 0x31444D4A) throw new InvalidDataException();
                // The new file's header, 54 bytes to 32 MiB, is stored in the index and written
                // verbatim; count records of a length and a 32-byte hash follow, and with the
                // header they must add up to f.size.
                int header = gzip.ReadInt32(), count = gzip.ReadInt32();
                if (header < 54 || header > 33554432 || count <= 0 || count > 100000) throw new InvalidDataException();
                byte[] head = gzip.ReadBytes(header);
                long at = header, missing = 0, done = data.Length; int inserts = 0;
                var parts = new List<Part>();
                for (int i = 0; i < count; i++)
                {
                    int n = gzip.ReadInt32();
                    string sha = hex(gzip.ReadBytes(32));
                    if (n < 0 || at + n > f.size || sha.Length != 64) throw new InvalidDataException();
                    at += n;
                    if (n == 0) continue;
                    // missing sums the bytes that must be downloaded; blocks found locally keep
                    // their position in the local file.
                    long pos; if (!local.TryGetValue(sha, out pos)) { pos = -1; missing += n; }
                    Part last = parts.Count == 0 ? null : parts[parts.Count - 1];
                    // Consecutive downloads merge into one range, and local blocks merge when
                    // adjacent in the local file, e.g. blocks at 1000 of 200 bytes and 1200 of 300
                    // bytes become one copy of 500 bytes from 1000.
                    if (last != null && ((pos < 0 && last.pos < 0) || (pos >= 0 && last.pos >= 0 && last.pos + last.len == pos)))
                        last.len += n;
                    else { parts.Add(new Part { pos = pos, len = n }); if (pos < 0) inserts++; }
                }
                if (at != f.size) throw new InvalidDataException();
                // Small local spans between downloaded ranges are cheaper
                // to download along with them.
                if (inserts > 120)
                {
                    // A download, a local span under 256 KiB and a download fuse into one
                    // download, e.g. 10 KB, 100 KB local and 20 KB become one 130 KB range. i
                    // stays put so the fused range can absorb the next pair, until 120 ranges or
                    // fewer remain.
                    for (int i = 1; i + 1 < parts.Count && inserts > 120;)
                    {
                        Part p = parts[i];
                        if (parts[i - 1].pos < 0 && p.pos >= 0 && p.len < 262144 && parts[i + 1].pos < 0)
                        { parts[i - 1].len += p.len + parts[i + 1].len; missing += p.len; inserts--; parts.RemoveRange(i, 2); }
                        else i++;
                    }
                }
                // Gives up when the index plus the missing bytes reach the whole file size, or
                // when more than 350 ranges remain.
                if (missing + data.Length >= f.size || inserts > 350) return false;
                // done starts with the index already fetched and need is the total to download;
                // progress is scaled to 95, so 2 MB of 8 MB shows 23.
                long need = missing + done;
                show("差异下载 " + f.path + "   " + size(done) + " / " + size(need), (int)(95 * done / need));
                using (FileStream dst = File.Create(stage))
                {
                    dst.Write(head, 0, head.Length);
                    foreach (var p in parts)
                        if (p.pos >= 0) { src.Position = p.pos; copy(src, dst, p.len, buf, null); }
                        else
                        {
                            // The output is written in order, so its length so far is also this
                            // range's offset in the new file; e.g. start 4096 and len 1000 request
                            // bytes 4096-5095.
                            long start = dst.Position, end = start + p.len - 1;
                            var req = (HttpWebRequest)WebRequest.Create(url);
                            req.AddRange(start, end);
                            using (var resp = (HttpWebResponse)req.GetResponse())
                            {
                                // Only a 206 reply whose Content-Range names exactly these bytes
                                // and the manifest size is accepted.
                                if (resp.StatusCode != HttpStatusCode.PartialContent || resp.Headers["Content-Range"] != "bytes " + start + "-" + end + "/" + f.size)
                                    throw new Exception("云端文件分段异常");
                                using (Stream remote = resp.GetResponseStream())
                                    copy(remote, dst, p.len, buf, delegate(int n) { done += n; show("差异下载 " + f.path + "   " + size(done) + " / " + size(need), (int)(95 * done / need)); });
                            }
                        }
                }
                // The caller still checks the staged file's size and hash after true is returned.
                show("校验合并结果 · 本次下载 " + size(need), 98);
                return true;
            }
        }
    }
}
