using System.IO.Compression;
using System.Text;

namespace PSTReader.Tests;

// Writes small PST files from the format facts ([MS-PST]); no AMaps/PMaps, no name-to-id map.
public static class PstWriter {
    public static byte[] Build(PstSpec spec) => new Pst(spec).Build();

    public static string WriteTemp(PstSpec spec) {
        var path = Path.Combine(Path.GetTempPath(), $"pstw-{Guid.NewGuid():N}.pst");
        File.WriteAllBytes(path, Build(spec));
        return path;
    }
}

class Pst {
    static readonly byte[] R = Convert.FromHexString("41361362a8216ebbf416cc047f64e85d1ef2cb2a74c55e35d295479e962d9a884c7d843fdbac31b6485ff6c4d8398be7233b388ec8c1df25b120a546604e9cfbaad35651457c550007c92b9d859b09a08fadb30f63ab894bd7a7155a716642bf264a6b98faea7753b270052cfd593a867ece06eb827857c78d43afb41cd45bcde2e9274fc3087280cfb0eff5286dbe304d3492d50e3c2232e5e4f99fc2d10a8112e1ee918376e397e6618a1779a4b7dc907a5c8c02a6ca69de501a1193b9528758fced1d37491b6ae0293399bd6cd994f340546ff0c673b8d63e6518441fdd6710f10c19ecae03a1147ba90bfff8a3c0a201f72ebc2468750dfeba2fb5d0da3d");
    static readonly byte[] S = Convert.FromHexString("14530f56b3c87a9ceb65481716159f02cc547c83000d0c0ba262a876dbd9edc7c5a4dcac8574d6d0a79bae9a967166c36399b8dd73928e847da55ed15d93b1575150808952944f4e0a6bbc8d7f6e47464140440111cb033ff7f4e1a98f3c3af9fbf0193082092ec99da08649ee6f4d6dc42d813425871b88aafc06a11238fd4c4272641337246a757743ffe6b44b365ce4d8353d45b92cecb7312b290768a30e697b189e2139be281a5b78f523ca2ab0af3efe048ce7e5983295d3f64ae8a6eae9f3d52f7020f21f0567ad5510cecde3273bdabad7c226d4911dd21c2233f8faf15aefcf90b68bb5bdc0bf08971e6ce261e0c6c159abbb58de5fdf60797eb28a");
    static readonly byte[] I = Convert.FromHexString("47f1b4e60b6a7248854e9eebe2f89453e0bba002e85a09abdbe3bac67cc310dd39059630f53760828cc9134a6b1df3fb8f2697ca911701c4322d6e3195ffd923d1005e79dc443b1a28c5615720903d83b943be67d2464276c06d5b7eb20f16293ca903540dda5ddff6b7c762cd8d06d3695c86d614f7a56675acb1e94521700c879f74a4224c6fbf1f56aa2eb3783350b0a392bccf191ca763cb1e4d3e4b1b9b4fe7f0eead3ab55904ea40552551e57a893868527bfc27aed7bdfa07f4cc8e5fef359c842b15d5773449b6120a7f7188fd9d18417d93d8582ccefe24afdeb836c8a180a69998a82f0e816573e4c2a28ad4e111d0088b2af2ed9a643fc16cf9ec");
    static readonly uint[] T = Enumerable.Range(0, 256).Select(n => {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();
    static readonly byte[] Pre = Encoding.ASCII.GetBytes(@"{\rtf1\ansi\mac\deff0\deftab720{\fonttbl;}{\f0\fnil \froman \fswiss \fmodern \fscript \fdecor MS Sans SerifSymbolArialTimes New RomanCourier{\colortbl\red0\green0\blue0" + "\r\n" + @"\par \pard\plain\f0\fs20\b\i\u\tab\tx");

    readonly PstSpec s;
    public readonly bool A, K4;
    public readonly int W, MaxB, MaxAlloc;
    readonly int PS, Al, Tr;
    readonly MemoryStream f = new();
    readonly List<ulong[]> nbt = new(), bbt = new();
    ulong nextBid = 1;
    uint nextIdx = 0x400;

    public Pst(PstSpec spec) {
        s = spec; A = s.Format == PstFormat.Ansi; K4 = s.Format == PstFormat.Unicode4K;
        W = A ? 4 : 8; PS = K4 ? 4096 : 512; Al = K4 ? 512 : 64; Tr = A ? 12 : K4 ? 24 : 16;
        MaxB = s.BlockMax > 0 ? s.BlockMax : A ? 8180 : K4 ? 65512 : 8176;
        MaxAlloc = Math.Min(3580, MaxB - 80);
    }

    public static uint Crc(uint c, byte[] d) {
        foreach (var b in d) c = T[(c ^ b) & 0xFF] ^ (c >> 8);
        return c;
    }
    public static void P(byte[] b, int o, ulong v, int n) { for (int i = 0; i < n; i++) b[o + i] = (byte)(v >> 8 * i); }
    static ushort Sig(ulong ib, ulong bid) { ib ^= bid; return (ushort)((ushort)(ib >> 16) ^ (ushort)ib); }
    uint Nid(uint type) => nextIdx++ << 5 | type;

    byte[] Crypt(byte[] d, ulong bid) {
        var o = (byte[])d.Clone();
        if (s.Crypt == PstCrypt.Permute) for (int i = 0; i < o.Length; i++) o[i] = R[o[i]];
        if (s.Crypt == PstCrypt.Cyclic) {
            uint key = (uint)bid; ushort w = (ushort)(key ^ (key >> 16));
            for (int i = 0; i < o.Length; i++, w++) {
                byte b = (byte)(o[i] + (byte)w);
                b = (byte)(S[(byte)(R[b] + (byte)(w >> 8))] - (byte)(w >> 8));
                o[i] = (byte)(I[b] - (byte)w);
            }
        }
        return o;
    }

    public ulong Block(byte[] d, bool inner) {
        ulong bid = nextBid++ << 2 | (inner ? 2UL : 0), ib = (ulong)f.Position;
        int inf = d.Length;
        if (!inner) {
            d = Crypt(d, bid);
            if (K4 && s.Zlib) {
                var m = new MemoryStream();
                using (var z = new ZLibStream(m, CompressionLevel.Optimal)) z.Write(d);
                if (m.ToArray().Length < d.Length) d = m.ToArray();
            }
        }
        var b = new byte[(d.Length + Tr + Al - 1) / Al * Al];
        int t = b.Length - Tr;
        d.CopyTo(b, 0); P(b, t, (ulong)d.Length, 2); P(b, t + 2, Sig(ib, bid), 2);
        if (A) { P(b, t + 4, bid, 4); P(b, t + 8, Crc(0, d), 4); }
        else { P(b, t + 4, Crc(0, d), 4); P(b, t + 8, bid, 8); if (K4) P(b, t + 18, (ulong)inf, 2); }
        f.Write(b);
        bbt.Add(K4 ? new[] { bid, ib, (ulong)d.Length, (ulong)inf, 1UL } : new[] { bid, ib, (ulong)d.Length, 1UL });
        return bid;
    }

    public ulong Blocks(List<byte[]> parts) =>
        parts.Count == 1 ? Block(parts[0], false) : X(parts.Select(p => (Block(p, false), (long)p.Length)).ToList(), 1);

    ulong X(List<(ulong bid, long len)> e, int lvl) {
        int n = (MaxB - 8) / W;
        if (e.Count > n) return X(e.Chunk(n).Select(c => (X(c.ToList(), 1), c.Sum(x => x.len))).ToList(), 2);
        var b = new byte[8 + e.Count * W];
        b[0] = 1; b[1] = (byte)lvl; P(b, 2, (ulong)e.Count, 2); P(b, 4, (ulong)e.Sum(x => x.len), 4);
        for (int i = 0; i < e.Count; i++) P(b, 8 + i * W, e[i].bid, W);
        return Block(b, true);
    }

    ulong Data(byte[] d) => Blocks(d.Length == 0 ? new() { d } : d.Chunk(MaxB).ToList());

    public uint Sub(List<ulong[]> subs, ulong bid) {
        var nid = Nid(0x1F);
        subs.Add(new[] { nid, bid, 0UL });
        return nid;
    }
    public uint Sub(List<ulong[]> subs, byte[] d) => Sub(subs, Data(d));

    public ulong Tree(List<ulong[]> subs) {
        if (subs.Count == 0) return 0;
        int h = A ? 4 : 8, n = (MaxB - h) / (3 * W);
        if (s.SubnodeLeafMax > 0) n = Math.Min(n, s.SubnodeLeafMax);
        var l = subs.OrderBy(x => x[0]).Chunk(n).Select(c => new[] { c[0][0], SL(c, 0) }).ToList();
        return l.Count == 1 ? l[0][1] : SL(l.ToArray(), 1);
    }

    ulong SL(ulong[][] e, int lvl) {
        int h = A ? 4 : 8, k = e[0].Length;
        var b = new byte[h + e.Length * k * W];
        b[0] = 2; b[1] = (byte)lvl; P(b, 2, (ulong)e.Length, 2);
        for (int i = 0; i < e.Length; i++) for (int j = 0; j < k; j++) P(b, h + (i * k + j) * W, e[i][j], W);
        return Block(b, true);
    }

    static bool Inline(int t) => t is 2 or 3 or 4 or 0xA or 0xB;
    // TC cell size; 8-byte types (Time, Int64, Floating64) sit inline in rows as in [MS-PST] and real files, not as HNIDs
    static int Cb(uint tag) => (tag & 0xFFFF) switch { 0xB => 1, 2 => 2, 5 or 6 or 7 or 0x14 or 0x40 => 8, _ => 4 };
    uint Ty(uint tag) => A && (tag & 0xFFF) == 0x1F ? tag - 1 : tag;

    static uint Inl(object v) => v switch {
        int i => (uint)i, short x => (ushort)x, bool b => b ? 1u : 0, float x => BitConverter.SingleToUInt32Bits(x), uint u => u, _ => 0
    };

    byte[] Enc(object v) => v switch {
        string x => (A ? Encoding.Latin1 : Encoding.Unicode).GetBytes(x),
        byte[] b => b,
        DateTime t => BitConverter.GetBytes(t.ToFileTimeUtc()),
        long l => BitConverter.GetBytes(l),
        double x => BitConverter.GetBytes(x),
        Guid g => g.ToByteArray(),
        string[] a => MV(a.Select(Enc).ToList()),
        _ => throw new ArgumentException(v.GetType().Name)
    };

    static byte[] MV(List<byte[]> items) {
        var b = new byte[4 + 4 * items.Count + items.Sum(x => x.Length)];
        int o = 4 + 4 * items.Count;
        P(b, 0, (ulong)items.Count, 4);
        for (int i = 0; i < items.Count; i++) { P(b, 4 + 4 * i, (ulong)o, 4); items[i].CopyTo(b, o); o += items[i].Length; }
        return b;
    }

    uint Bth(Heap h, int k, int e, List<byte[]> recs) {
        int lv = 0; uint root = 0;
        for (var level = recs; level.Count > 0; lv++) {
            int n = MaxAlloc / (k + (lv == 0 ? e : 4));
            if (s.BthLeafMax > 0) n = Math.Min(n, s.BthLeafMax);
            var nodes = level.Chunk(n).Select(c => (key: c[0][..k], hid: h.Alloc(c.SelectMany(x => x).ToArray()))).ToList();
            if (nodes.Count == 1) { root = nodes[0].hid; break; }
            level = nodes.Select(x => x.key.Concat(BitConverter.GetBytes(x.hid)).ToArray()).ToList();
        }
        return h.Alloc(new byte[] { 0xB5, (byte)k, (byte)e, (byte)lv, (byte)root, (byte)(root >> 8), (byte)(root >> 16), (byte)(root >> 24) });
    }

    uint PC(Heap h, SortedDictionary<uint, object> p) => Bth(h, 2, 6, p.Select(kv => {
        var r = new byte[8]; uint tag = Ty(kv.Key);
        P(r, 0, tag >> 16, 2); P(r, 2, tag & 0xFFFF, 2);
        P(r, 4, Inline((int)(tag & 0xFFFF)) ? Inl(kv.Value) : h.Val(Enc(kv.Value)), 4);
        return r;
    }).ToList());

    static void Add(SortedDictionary<uint, object> p, uint tag, object v) { if (v is not (null or "")) p[tag] = v; }

    uint TC(Heap h, uint[] tags, List<(uint id, object[] v)> rows) {
        var cols = new[] { 0x67F20003u, 0x67F30003u }.Concat(tags.Select(Ty)).ToArray();
        int n = cols.Length, o = 0;
        var ord = Enumerable.Range(0, n).OrderBy(i => i < 2 ? 0 : 9 - Cb(cols[i])).ThenBy(i => i).ToArray();
        int[] ib = new int[n], bit = new int[n], end = new int[9];
        for (int j = 0; j < n; j++) { int c = ord[j]; ib[c] = o; bit[c] = j; o += Cb(cols[c]); end[Cb(cols[c])] = o; }
        int e4 = Math.Max(end[4], end[8]), e2 = Math.Max(e4, end[2]), rs = o + (n + 7) / 8;
        var mx = rows.Select(r => {
            var b = new byte[rs];
            for (int c = 0; c < n; c++) {
                object v = c == 0 ? r.id : c == 1 ? 0 : r.v[c - 2];
                if (v is null or "") continue;
                int cb = Cb(cols[c]);
                if (cb == 8) Enc(v).CopyTo(b, ib[c]);
                else P(b, ib[c], Inline((int)(cols[c] & 0xFFFF)) ? Inl(v) : h.Val(Enc(v)), cb);
                b[o + bit[c] / 8] |= (byte)(0x80 >> bit[c] % 8);
            }
            return b;
        }).ToList();
        var ids = rows.Select((r, i) => { var b = new byte[A ? 6 : 8]; P(b, 0, r.id, 4); P(b, 4, (ulong)i, A ? 2 : 4); return b; })
            .OrderBy(b => BitConverter.ToUInt32(b)).ToList();
        uint hri = Bth(h, 4, A ? 2 : 4, ids), hr = 0;
        if (rows.Count > 0)
            hr = rows.Count * rs <= MaxAlloc ? h.Alloc(mx.SelectMany(x => x).ToArray())
                : Sub(h.Subs, Blocks(mx.Chunk(MaxB / rs).Select(c => c.SelectMany(x => x).ToArray()).ToList()));
        var t = new byte[22 + 8 * n];
        t[0] = 0x7C; t[1] = (byte)n; P(t, 2, (ulong)e4, 2); P(t, 4, (ulong)e2, 2); P(t, 6, (ulong)o, 2); P(t, 8, (ulong)rs, 2);
        P(t, 10, hri, 4); P(t, 14, hr, 4);
        int k = 22;
        foreach (int c in Enumerable.Range(0, n).OrderBy(c => cols[c])) {
            P(t, k, cols[c], 4); P(t, k + 4, (ulong)ib[c], 2); t[k + 6] = (byte)Cb(cols[c]); t[k + 7] = (byte)bit[c]; k += 8;
        }
        return h.Alloc(t);
    }

    ulong[] Table(uint nid, uint[] tags, List<(uint, object[])> rows) {
        var h = new Heap(this);
        return h.Node(nid, 0x7C, TC(h, tags, rows));
    }

    static readonly uint[] HierCols = { 0x3001001F, 0x36020003, 0x36030003, 0x360A000B, 0x3613001F };
    static readonly uint[] MsgCols = { 0x001A001F, 0x00170003, 0x0037001F, 0x00390040, 0x0042001F, 0x0C1A001F, 0x0E03001F, 0x0E04001F, 0x0E060040, 0x0E070003, 0x0E080003 };
    static readonly uint[] RcpCols = { 0x0C150003, 0x3001001F, 0x3002001F, 0x3003001F, 0x39FE001F, 0x0FFE0003, 0x39000003 };
    static readonly uint[] AttCols = { 0x0E200003, 0x3001001F, 0x3704001F, 0x37050003, 0x3707001F, 0x370B0003, 0x3712001F, 0x37140003, 0x7FFE000B };

    static object[] FolderRow(TestFolder fo) =>
        new object[] { fo.Name, fo.Messages.Count, fo.Messages.Count(m => !m.Read), fo.Folders.Count > 0, "IPF.Note" };

    void Folder(TestFolder fo, uint nid, uint parent) {
        var kids = fo.Folders.Select(c => (c, nid: Nid(c.IsSearchFolder ? 3u : 2u))).ToList();
        var h = new Heap(this); var p = new SortedDictionary<uint, object>();
        var row = FolderRow(fo);
        for (int i = 0; i < HierCols.Length; i++) Add(p, HierCols[i], row[i]);
        nbt.Add(h.Node(nid, 0xBC, PC(h, p)).Append(parent).ToArray());
        uint b = nid & ~0x1Fu;
        nbt.Add(Table(b | 0xD, HierCols, kids.Select(k => (k.nid, FolderRow(k.c))).ToList()).Append(0UL).ToArray());
        if (!fo.IsSearchFolder) {
            var ms = fo.Messages.Select(m => (m, nid: Nid(4))).ToList();
            nbt.Add(Table(b | 0xE, MsgCols, ms.Select(x => (x.nid, MsgRow(x.m))).ToList()).Append(0UL).ToArray());
            nbt.Add(Table(b | 0xF, MsgCols[..1], new()).Append(0UL).ToArray());
            foreach (var (m, mn) in ms) nbt.Add(Msg(m, mn).Append(nid).ToArray());
        }
        foreach (var (c, cn) in kids) Folder(c, cn, nid);
    }

    static string Disp(TestMessage m, int type) => string.Join("; ", m.Recipients.Where(r => r.Type == type).Select(r => r.Name ?? r.Email));

    static object[] MsgRow(TestMessage m) => new object[] {
        m.MessageClass, m.Importance, m.SubjectPrefix is null ? m.Subject : $"\u0001{(char)(m.SubjectPrefix.Length + 1)}{m.SubjectPrefix}{m.Subject}",
        m.Delivery, m.SenderName, m.SenderName, m.DisplayCc ?? Disp(m, 2), m.DisplayTo ?? Disp(m, 1), m.Delivery,
        (m.Read ? 1 : 0) | (m.Attachments.Count > 0 ? 0x10 : 0),
        m.Size > 0 ? m.Size : 600 + 2 * ((m.Subject?.Length ?? 0) + (m.Body?.Length ?? 0)) + (m.Html?.Length ?? 0) + m.Attachments.Sum(a => a.Data?.Length ?? 2000)
    };

    ulong[] Msg(TestMessage m, uint nid) {
        var h = new Heap(this); var p = new SortedDictionary<uint, object>();
        var row = MsgRow(m);
        for (int i = 0; i < MsgCols.Length; i++) Add(p, MsgCols[i], row[i]);
        Add(p, 0x0C1F001F, m.SenderEmail); Add(p, 0x5D01001F, m.SenderEmail); Add(p, 0x0065001F, m.SenderEmail);
        if (m.SenderEmail != null) { Add(p, 0x0C1E001F, "SMTP"); Add(p, 0x0064001F, "SMTP"); }
        Add(p, 0x1000001F, m.Body); Add(p, 0x10130102, m.Html); Add(p, 0x007D001F, m.TransportHeaders);
        if (m.Html != null && m.InternetCodepage != 0) Add(p, 0x3FDE0003, m.InternetCodepage);
        if (m.Rtf != null) Add(p, 0x10090102, Lzfu(m.Rtf));
        if (m.NativeBody is int nb) Add(p, 0x10160003, nb);
        foreach (var kv in m.Extra) Add(p, kv.Key, kv.Value);
        h.Subs.Add(Table(0x692, RcpCols, m.Recipients.Select((r, i) => ((uint)i,
            new object[] { r.Type, r.Name, "SMTP", r.Email, r.Email, 6, 0 })).ToList()));
        if (m.Attachments.Count > 0) {
            var rows = new List<(uint, object[])>();
            foreach (var a in m.Attachments) {
                uint an = Nid(5);
                var ah = new Heap(this); var ap = new SortedDictionary<uint, object>();
                string b = Path.GetFileNameWithoutExtension(a.FileName ?? ""), x = Path.GetExtension(a.FileName ?? "");
                string shortName = a.FileName == null ? null : (b.Length > 8 ? b[..6] + "~1" : b) + x[..Math.Min(4, x.Length)];
                int size = a.Data?.Length ?? 0;
                if (a.Embedded != null) {
                    uint en = Nid(4);
                    ah.Subs.Add(Msg(a.Embedded, en));
                    size = (int)MsgRow(a.Embedded)[^1];
                    var ov = new byte[8]; P(ov, 0, en, 4); P(ov, 4, (ulong)size, 4);
                    Add(ap, 0x3701000D, ov);
                } else Add(ap, 0x37010102, a.Data);
                var r = new object[] { size, a.DisplayName, shortName, a.Embedded != null ? 5 : 1, a.FileName, -1, a.ContentId, a.Flags, a.Hidden };
                for (int i = 0; i < AttCols.Length; i++) Add(ap, AttCols[i], r[i]);
                h.Subs.Add(ah.Node(an, 0xBC, PC(ah, ap)));
                rows.Add((an, r));
            }
            h.Subs.Add(Table(0x671, AttCols, rows));
        }
        return h.Node(nid, 0xBC, PC(h, p));
    }

    static byte[] Lzfu(string rtf) {
        var src = Encoding.Latin1.GetBytes(rtf);
        var dict = new byte[4096]; Pre.CopyTo(dict, 0);
        int wp = Pre.Length, filled = wp, i = 0;
        var o = new List<byte>(new byte[16]);
        for (bool end = false; !end;) {
            int cp = o.Count; o.Add(0);
            for (int bit = 0; bit < 8 && !end; bit++) {
                int best = 1, bo = 0;
                if (i >= src.Length) { best = 0; bo = wp; end = true; }
                else for (int c = 0; c < filled; c++) {
                    int l = 0;
                    while (l < 17 && i + l < src.Length && (c + l) % 4096 != wp && dict[(c + l) % 4096] == src[i + l]) l++;
                    if (l > best) { best = l; bo = c; }
                }
                if (best == 1) o.Add(src[i]);
                else { o[cp] |= (byte)(1 << bit); int v = bo << 4 | Math.Max(best - 2, 0); o.Add((byte)(v >> 8)); o.Add((byte)v); }
                for (int k = 0; k < best; k++) { dict[wp] = src[i++]; wp = (wp + 1) % 4096; filled = Math.Min(4096, filled + 1); }
            }
        }
        var r = o.ToArray();
        P(r, 0, (ulong)r.Length - 4, 4); P(r, 4, (ulong)src.Length, 4); P(r, 8, 0x75465A4C, 4); P(r, 12, Crc(0, r[16..]), 4);
        return r;
    }

    (ulong bid, ulong ib) BTree(List<ulong[]> items, int[] w, byte ptype) {
        int area = A ? 496 : K4 ? 4056 : 488, n = area / w.Sum(), lv = 0;
        if (s.BTreeLeafMax > 0) n = Math.Min(n, s.BTreeLeafMax);
        var l = items.OrderBy(x => x[0]).Chunk(n).Select(c => Page(c, w, 0, ptype)).ToList();
        while (l.Count > 1) { lv++; l = l.Chunk(area / (3 * W)).Select(c => Page(c, new[] { W, W, W }, lv, ptype)).ToList(); }
        return (l[0][1], l[0][2]);
    }

    ulong[] Page(ulong[][] es, int[] w, int lv, byte ptype) {
        var b = new byte[PS];
        int o = 0, cb = w.Sum(), c = A ? 496 : K4 ? 4056 : 488, t = PS - (A ? 12 : K4 ? 24 : 16);
        foreach (var e in es) for (int j = 0; j < w.Length; j++) { P(b, o, j < e.Length ? e[j] : 0, w[j]); o += w[j]; }
        if (K4) { P(b, c, (ulong)es.Length, 2); P(b, c + 2, (ulong)(c / cb), 2); c += 2; } else { b[c] = (byte)es.Length; b[c + 1] = (byte)(c / cb); }
        b[c + 2] = (byte)cb; b[c + 3] = (byte)lv;
        ulong bid = nextBid++ << 2, ib = (ulong)f.Position;
        b[t] = b[t + 1] = ptype; P(b, t + 2, Sig(ib, bid), 2);
        if (A) { P(b, t + 4, bid, 4); P(b, t + 8, Crc(0, b[..t]), 4); } else { P(b, t + 4, Crc(0, b[..t]), 4); P(b, t + 8, bid, 8); }
        f.Write(b);
        return new[] { es[0][0], bid, ib };
    }

    public byte[] Build() {
        f.Write(new byte[0x4400]);
        var h = new Heap(this); var p = new SortedDictionary<uint, object>();
        var eid = new byte[24]; P(eid, 20, 0x122, 4);
        Add(p, 0x3001001F, s.StoreName); Add(p, 0x35E00102, eid);
        if (s.PasswordHash != 0) Add(p, 0x67FF0003, (int)s.PasswordHash);
        nbt.Add(h.Node(0x21, 0xBC, PC(h, p)).Append(0UL).ToArray());
        Folder(s.Root, 0x122, 0x122);
        f.Write(new byte[(PS - f.Position % PS) % PS]);
        var nb = BTree(nbt, A ? new[] { 4, 4, 4, 4 } : new[] { 8, 8, 8, 4, 4 }, 0x81);
        var bb = BTree(bbt, A ? new[] { 4, 4, 2, 2 } : new[] { 8, 8, 2, 2, 4 }, 0x80);
        var r = f.ToArray();
        "!BDN"u8.CopyTo(r); "SM"u8.CopyTo(r.AsSpan(8));
        P(r, 10, A ? 14UL : K4 ? 36UL : 23UL, 2); P(r, 12, 19, 2); r[14] = r[15] = 1;
        int rt = A ? 164 : 180;
        if (A) {
            P(r, 24, nextBid << 2, 4); P(r, 28, nextBid << 2, 4);
            P(r, rt + 4, (ulong)r.Length, 4); P(r, rt + 20, nb.bid, 4); P(r, rt + 24, nb.ib, 4); P(r, rt + 28, bb.bid, 4); P(r, rt + 32, bb.ib, 4);
            r[460] = 0x80; r[461] = (byte)s.Crypt;
        } else {
            P(r, 32, nextBid << 2, 8); P(r, 516, nextBid << 2, 8);
            P(r, rt + 4, (ulong)r.Length, 8); P(r, rt + 36, nb.bid, 8); P(r, rt + 44, nb.ib, 8); P(r, rt + 52, bb.bid, 8); P(r, rt + 60, bb.ib, 8);
            r[512] = 0x80; r[513] = (byte)s.Crypt;
            P(r, 524, Crc(0, r[8..524]), 4);
        }
        P(r, 4, Crc(0, r[8..479]), 4);
        return r;
    }
}

class Heap {
    readonly Pst w;
    readonly List<List<byte[]>> pg = new() { new() };
    int used;
    public readonly List<ulong[]> Subs = new();
    public Heap(Pst w) { this.w = w; }
    static int Hdr(int i) => i == 0 ? 12 : i % 128 == 8 ? 66 : 2;

    public uint Alloc(byte[] d) {
        int i = pg.Count - 1;
        if (pg[i].Count > 0 && Hdr(i) + used + d.Length + 5 + 2 * (pg[i].Count + 2) > w.MaxB) { pg.Add(new()); used = 0; i++; }
        pg[i].Add(d); used += d.Length;
        return (uint)(i << (w.K4 ? 19 : 16) | pg[i].Count << 5);
    }

    public uint Val(byte[] d) => d.Length > w.MaxAlloc ? w.Sub(Subs, d) : Alloc(d);

    public ulong[] Node(uint nid, byte sig, uint root) {
        var pages = pg.Select((p, i) => {
            int q = Hdr(i), o = q + p.Sum(a => a.Length); o += o & 1;
            var b = new byte[o + 6 + 2 * p.Count];
            Pst.P(b, 0, (ulong)o, 2);
            if (i == 0) { b[2] = 0xEC; b[3] = sig; Pst.P(b, 4, root, 4); }
            Pst.P(b, o, (ulong)p.Count, 2); Pst.P(b, o + 4, (ulong)q, 2);
            for (int k = 0; k < p.Count; k++) { p[k].CopyTo(b, q); q += p[k].Length; Pst.P(b, o + 6 + 2 * k, (ulong)q, 2); }
            return b;
        }).ToList();
        return new[] { nid, w.Blocks(pages), w.Tree(Subs) };
    }
}
