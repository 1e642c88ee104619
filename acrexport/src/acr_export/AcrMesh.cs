/*
 * Reads mesh geometry, material slot names, links from components to asset paths, and bone
 * transforms out of a raw byte buffer. It finds each part by scanning for recognisable binary
 * layouts instead of following one fixed header. Skeletal and Static both start from FindPositions
 * and ReadUv. Skeletal then finds the index block just before the positions, chains section
 * records, and matches slot names after the Names table. Static reads its indices after the UV and
 * color blocks and searches back from the positions for section records. ComponentMeshes and
 * Skeleton each reuse Names, and every function is stateless and returns null or an empty result
 * when no pattern fits.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace acr_export;

/// <summary>
/// Pos holds x,y,z triples, so N is the vertex count, and Uv holds N×NumTex u,v pairs. Each
/// Sections entry is (material slot, first index into Idx, triangle count). Only Skeletal sets
/// Slots; Static leaves it null.
/// </summary>
public sealed class MeshData {
    public float[] Pos = [];
    public float[] Uv = [];
    public int NumTex;
    public uint[] Idx = [];
    public List<string> Slots = null!;
    public int N => Pos.Length / 3;
    public List<(int Mat, int Base, int NTri)> Sections = new();
}

public static class AcrMesh {
    static uint U32(byte[] b, int o) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o));
    static int I32(byte[] b, int o) => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(o));
    static ushort U16(byte[] b, int o) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(o));
    static double F64(byte[] b, int o) => BitConverter.ToDouble(b, o);

    // u64 marker 0xC1640000 with the u32 count 8 bytes before it; then count×i64,
    // count big-endian i16 lengths and the string data
    public static (List<string> names, int next) Names(byte[] b) {
        var names = new List<string>();
        // The marker is searched as its 8-byte BitConverter encoding, and only the first hit is
        // used. Not found gives -1, which the ppos < 8 test also rejects.
        int ppos = b.AsSpan().IndexOf(BitConverter.GetBytes(0xC1640000ul));
        if (ppos < 8) return (names, 0);
        int cnt = (int)U32(b, ppos - 8);
        // Each name needs at least an 8-byte i64 and a 2-byte length, so counts that cannot fit
        // are rejected before any length is read.
        if (cnt < 0 || ppos + 8 + cnt * 10L > b.Length) return (names, 0);
        int p = ppos + 8 + cnt * 8;
        var lens = new short[cnt];
        for (int i = 0; i < cnt; i++) lens[i] = BinaryPrimitives.ReadInt16BigEndian(b.AsSpan(p + 2 * i));
        p += 2 * cnt;
        foreach (var l in lens) {
            // A negative length -n means n UTF-16 units (2n bytes); a positive one is a Latin-1
            // byte count. For example, lengths -3 and 4 consume 6 and then 4 bytes.
            if (l < 0) { int n = -l; names.Add(Encoding.Unicode.GetString(b, p, 2 * n)); p += 2 * n; }
            else { names.Add(Encoding.Latin1.GetString(b, p, l)); p += l; }
        }
        // p is the offset just past the last string; Skeletal and Skeleton start their later scans
        // there.
        return (names, p);
    }

    // positions: u32 12, u32 count, u32 12, u32 count, then count×float3; the largest block wins
    static (int posBulk, int n)? FindPositions(byte[] b) {
        (int posBulk, int n)? best = null;
        // The header must read 12, cnt, 12, cnt. For cnt = 1000 the block needs 16 + 12000 bytes,
        // and ReadPos skips the 16-byte header.
        for (int o = 0; o + 16 <= b.Length; o++) {
            if (b[o] != 12 || b[o + 1] != 0 || b[o + 2] != 0 || b[o + 3] != 0) continue;
            uint flags = U32(b, o + 4), dsz = U32(b, o + 8), cnt = U32(b, o + 12);
            if (dsz != 12 || flags != cnt || cnt < 3 || cnt >= 5_000_000) continue;
            if (o + 16 + (long)cnt * 12 > b.Length) continue;
            // Because the comparison is strict, the earliest of several equally large blocks is
            // kept.
            if (best == null || cnt > best.Value.n) best = (o, (int)cnt);
        }
        return best;
    }

    /// <summary>
    /// The index block is a u32 element size, a u32 count and the elements, and it must end exactly
    /// at posOff. Width 4 is tried before width 2. For example, elem 2 with cnt 300 starts at
    /// posOff - 608.
    /// </summary>
    static (int idxBulk, int elem, int count)? FindIndicesBefore(byte[] b, int posOff) {
        foreach (int elem in new[] { 4, 2 }) {
            for (int o = posOff - 8; o >= Math.Max(0, posOff - 60_000_000); o--) {
                if (U32(b, o) != elem) continue;
                long cnt = U32(b, o + 4);
                if (o + 8 + cnt * elem != posOff) continue;
                // The count must be a positive multiple of 3 so the indices form whole triangles.
                if (cnt % 3 != 0 || cnt <= 0) continue;
                return (o, elem, (int)cnt);
            }
        }
        return null;
    }

    /// <summary>
    /// End is the offset just past the record; SkelSections looks up the next record at that
    /// offset.
    /// </summary>
    record Sec(int P, int Mat, int Base, int NTri, int End);

    /// <summary>
    /// The caller has already checked a leading byte 5 and a flag byte of 0 or 1; then come a u16
    /// material, an i32 base index and an i32 triangle count. Reads past the buffer throw
    /// ArgumentOutOfRangeException from AsSpan, which becomes null.
    /// </summary>
    static Sec? ParseSkelSection(byte[] b, int p, int nv, int tot) {
        try {
            int mat = U16(b, p + 2), @base = I32(b, p + 4), ntri = I32(b, p + 8);
            int q = p + 12;
            // After sk come 1 + 8 skipped bytes, then sc and se; se must be 0 and sk must be 0 or
            // 1.
            uint sk = U32(b, q); q += 4; q += 1; q += 8; uint sc = U32(b, q); q += 4; uint se = U32(b, q); q += 4;
            if (se != 0 || sk > 1) return null;
            uint lc = U32(b, q); q += 4; if (lc > 3000) return null; q += 2 * (int)lc;
            uint nb = U32(b, q); q += 8; q += 4 + 10 + 2 + 2 + 4;
            // Only when sk is 1 come two more arrays, with 4- and 8-byte elements, each led by a
            // u32 count.
            if (sk == 1) { foreach (int es in new[] { 4, 8 }) { uint k = U32(b, q); q += 4; if (k > 10_000_000) return null; q += es * (int)k; } }
            q += 4;
            // The section must start on a triangle boundary and fit within tot indices, and sc +
            // nb must fit within nv vertices.
            if (@base < 0 || @base % 3 != 0 || ntri <= 0 || @base + ntri * 3L > tot || sc + nb > nv || nb == 0) return null;
            return new Sec(p, mat, @base, ntri, q);
        } catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>
    /// Candidate records in the 4,000,000 bytes before the index block are keyed by offset. Each
    /// one is then followed End-to-P to form a chain.
    /// </summary>
    static List<Sec> SkelSections(byte[] b, int idxOff, int nv, int tot) {
        var by = new Dictionary<int, Sec>();
        for (int p = Math.Max(0, idxOff - 4_000_000); p < idxOff - 2; p++)
            if (b[p] == 5 && b[p + 1] <= 1) { var s = ParseSkelSection(b, p, nv, tot); if (s != null) by[p] = s; }
        var best = new List<Sec>();
        foreach (var start in by.Values) {
            var c = new List<Sec> { start };
            var p = start;
            while (by.TryGetValue(p.End, out var q)) { c.Add(q); p = q; }
            // A chain counts only if its triangles cover every index, for example NTri 100 + 200
            // when tot is 900. The longest such chain wins, with the first found kept on ties, and
            // no match gives an empty list.
            if (c.Sum(x => (long)x.NTri) * 3 == tot && c.Count > best.Count) best = c;
        }
        return best;
    }

    // scan forward from `from` for a run of names; require no '/' first-char; take best stride/count
    static List<string>? SlotNames(byte[] b, List<string> names, int from, int nslots, int limit) {
        int nn = names.Count;
        List<string>? fallback = null; int fbScore = 0;
        // A run start needs a u32 name index below the name count, a zero u32 after it, and a name
        // not starting with '/'. Strides from 16 to 196 in steps of 4 are then tried.
        for (int o0 = from; o0 < limit - 8; o0++) {
            uint a = U32(b, o0), bb2 = U32(b, o0 + 4);
            if (a >= nn || bb2 != 0 || names[(int)a].StartsWith('/')) continue;
            for (int stride = 16; stride < 200; stride += 4) {
                var run = new List<string>(); int p = o0;
                while (p + 8 <= limit && run.Count < nslots) {
                    uint a2 = U32(b, p), b2 = U32(b, p + 4);
                    if (a2 >= nn || b2 != 0 || names[(int)a2].StartsWith('/')) break;
                    run.Add(names[(int)a2]); p += stride;
                }
                if (run.Count != nslots) continue;
                int sc = run.Distinct().Count();
                if (sc == nslots) return run;  // all distinct -> this is it
                // Otherwise the run with the most distinct names is kept. If no run reaches nslots
                // the result is null, and Skeletal stores that null in Slots.
                if (fallback == null || sc > fbScore) { fallback = run; fbScore = sc; }
            }
        }
        return fallback;
    }

    /// <summary>
    /// The UV block begins 2 bytes after the position data. It holds the channel count at +0, the
    /// width flag at +8, an extra block of esz×esz4 bytes that is skipped, then usz, ucnt and the
    /// UV values.
    /// </summary>
    static (int p, int nt, float[] uv) ReadUv(byte[] b, int posOff, int n) {
        int p = posOff + 16 + n * 12 + 2;
        int nt = (int)U32(b, p); uint ws = U32(b, p + 8); p += 16;
        uint esz = U32(b, p), esz4 = U32(b, p + 4); p += 8;
        long extra = (long)esz * esz4;
        if (extra > b.Length - p) throw new ArgumentOutOfRangeException(nameof(b));
        p += (int)extra;
        uint usz = U32(b, p), ucnt = U32(b, p + 4); p += 8;
        long uvLen = (long)n * nt * 2;
        // Width flag 1 means float32 values and anything else means half floats; for n = 100 and
        // nt = 2 that is 400 values, or 800 bytes as halves.
        if (nt < 0 || uvLen * (ws == 1 ? 4 : 2) > b.Length - p) throw new ArgumentOutOfRangeException(nameof(b));
        var uv = new float[uvLen];
        if (ws == 1) Buffer.BlockCopy(b, p, uv, 0, uv.Length * 4);
        else for (int i = 0; i < uv.Length; i++) uv[i] = (float)BitConverter.ToHalf(b, p + 2 * i);
        // The returned offset moves by ucnt×usz, not by the number of bytes decoded, so Static
        // relies on those header fields being consistent.
        long uvBytes = (long)ucnt * usz;
        if (uvBytes > b.Length - p) throw new ArgumentOutOfRangeException(nameof(b));
        p += (int)uvBytes;
        return (p, nt, uv);
    }

    static float[] ReadPos(byte[] b, int off, int n) {
        var pos = new float[n * 3];
        // BlockCopy copies raw bytes, so the floats take the host's byte order.
        Buffer.BlockCopy(b, off + 16, pos, 0, pos.Length * 4);
        return pos;
    }

    /// <summary>
    /// The steps must run in this order: the index search needs posOff, the section search needs
    /// idxOff, and slot names are searched between the name table's end and idxOff.
    /// </summary>
    public static MeshData? Skeletal(byte[] b) {
        if (FindPositions(b) is not (int posOff, int n)) return null;
        if (FindIndicesBefore(b, posOff) is not (int idxOff, int elem, int cnt)) return null;
        var md = new MeshData { Pos = ReadPos(b, posOff, n) };
        md.Idx = new uint[cnt];
        for (int i = 0; i < cnt; i++) md.Idx[i] = elem == 4 ? U32(b, idxOff + 8 + 4 * i) : U16(b, idxOff + 8 + 2 * i);
        (_, md.NumTex, md.Uv) = ReadUv(b, posOff, n);
        var secs = SkelSections(b, idxOff, n, cnt);
        md.Sections = secs.Select(s => (s.Mat, s.Base, s.NTri)).ToList();
        // If no section chain is found, one material-0 section covers all indices, which makes
        // nslots 1.
        if (md.Sections.Count == 0) md.Sections.Add((0, 0, cnt / 3));
        var (names, nameEnd) = Names(b);
        // The slot count comes from the largest material index; materials 0 and 2 give 3 slots.
        int nslots = md.Sections.Max(s => s.Mat) + 1;
        md.Slots = SlotNames(b, names, nameEnd, nslots, idxOff)!;
        return md;
    }

    public static MeshData? Static(byte[] b) {
        if (FindPositions(b) is not (int posOff, int n)) return null;
        var md = new MeshData { Pos = ReadPos(b, posOff, n) };
        int p;
        (p, md.NumTex, md.Uv) = ReadUv(b, posOff, n);
        p += 2;
        // Only colorCount, at p+4, is checked. If it is nonzero, two u32 values at p give the size
        // of the color block that follows.
        uint colorCount = U32(b, p + 4); p += 8;
        if (colorCount > 0) { // color
            long colorBytes = (long)U32(b, p) * U32(b, p + 4);
            if (colorBytes > (long)b.Length - p - 8) return null;
            p += 8 + (int)colorBytes;
        }
        uint idxWide = U32(b, p), idxEsz = U32(b, p + 4), idxBytes = U32(b, p + 8); p += 12;
        if (idxEsz != 1 || idxBytes > (long)b.Length - p) return null;
        // With a width flag of 1 the indices are 32-bit, otherwise 16-bit; 600 bytes at 16 bits
        // give 300 indices.
        int numIdx = (int)(idxBytes / (idxWide == 1 ? 4u : 2u));
        md.Idx = new uint[numIdx];
        for (int i = 0; i < md.Idx.Length; i++) md.Idx[i] = idxWide == 1 ? U32(b, p + 4 * i) : U16(b, p + 2 * i);
        // Looks for a 20-byte record within 400,000 bytes before the positions: i32 material,
        // first index 0, triangle count, and min and max vertex. The loop ends once a chain covers
        // every index.
        for (int o = Math.Max(0, posOff - 400000); o < posOff - 20 && md.Sections.Count == 0; o++) {
            int mat = I32(b, o); uint fl = U32(b, o+4), ntri = U32(b, o+8), mv = U32(b, o+12), xv = U32(b, o+16);
            if (fl != 0 || mat < 0 || mat >= 64 || ntri == 0 || ntri > numIdx / 3 || xv >= n || mv > xv) continue;
            var secs = new List<(int, int, int)> { (mat, 0, (int)ntri) };
            long tot = ntri * 3; int q = o + 20;
            while (tot < numIdx) {
                bool ok = false;
                // Each next record is searched within 200 bytes after the previous one, and its
                // first index must equal the running total. If the first record has 50 triangles,
                // the next must start at index 150.
                for (int s2 = q; s2 < Math.Min(q + 200, posOff - 20); s2++) {
                    int m2 = I32(b, s2); uint t2 = U32(b, s2+4), n2 = U32(b, s2+8), ma = U32(b, s2+12), mx = U32(b, s2+16);
                    if (t2 != tot || m2 < 0 || m2 >= 64 || n2 == 0 || mx >= n || ma > mx) continue;
                    secs.Add((m2, (int)tot, (int)n2)); tot += n2 * 3; q = s2 + 20; ok = true; break;
                }
                if (!ok) break;
            }
            // A chain that ends short of numIdx is dropped, and the scan moves on to the next
            // offset.
            if (tot == numIdx) md.Sections = secs;
        }
        if (md.Sections.Count == 0) md.Sections.Add((0, 0, numIdx / 3));
        return md;
    }

    // Per-component `/Game/...` references. Each 72-byte export entry gives the payload range of a
    // component; a negative i32 in that payload picks a soft-object entry whose name index points
    // into the trailing paths array.
    public static Dictionary<string, string> ComponentMeshes(byte[] b) {
        var result = new Dictionary<string, string>();
        var (names, _) = Names(b);
        // The header u32 values give a base added to payload offsets (at 4), the soft-entry range
        // (0x1c to 0x20), the end of the export entries (0x24), and the paths array (0x30).
        var td = (int)U32(b, 4); var impLo = (int)U32(b, 0x1c); var impHi = (int)U32(b, 0x20);
        var expEnd = (int)U32(b, 0x24); var pathsOff = (int)U32(b, 0x30);
        if (impLo <= 0 || impHi <= impLo || expEnd <= impHi || impHi > b.Length || expEnd > b.Length || pathsOff <= 0 || pathsOff + 16 > b.Length) return result;
        var pathsList = new List<string>();
        { int cnt = (int)U32(b, pathsOff);
          if (cnt < 0 || pathsOff + 16 + cnt * 10L > b.Length) return result;
          int pp = pathsOff + 16 + cnt * 8;
          var lens = new short[cnt];
          for (int i = 0; i < cnt; i++) lens[i] = BinaryPrimitives.ReadInt16BigEndian(b.AsSpan(pp + 2 * i));
          pp += 2 * cnt;
          foreach (var l in lens) { pathsList.Add(l >= 0 ? Encoding.Latin1.GetString(b, pp, l) : "");
              pp += Math.Abs((int)l) * (l < 0 ? 2 : 1); } }
        var pathsTab = pathsList.ToArray();
        int numSoft = (impHi - impLo) / 8;
        int stride = 72;
        // Each 72-byte entry starts with an i64 payload offset, an i64 payload size and a u32 name
        // index.
        for (int i = 0; i < (expEnd - impHi) / stride; i++) {
            int xo = impHi + stride * i;
            long ss = BitConverter.ToInt64(b, xo), sc = BitConverter.ToInt64(b, xo + 8);
            uint ni = U32(b, xo + 16);
            if (ni >= names.Count || td < 0 || ss < 0 || sc < 0 || td + ss + sc > b.Length) continue;
            string comp = names[(int)ni];
            // Every byte offset in the payload is read as an i32. A value of -k picks soft entry
            // k-1, so -3 reads the u64 at impLo + 16.
            for (int j = 0; j + 4 <= sc; j++) {
                int soft = I32(b, (int)(td + ss + j));
                if (soft >= 0 || soft < -numSoft) continue;
                ulong sp = BitConverter.ToUInt64(b, impLo + 8 * (-soft - 1));
                // The top two bits must be 10; bits 32 to 61 then give the index into the paths
                // table.
                if (sp >> 62 != 2) continue;
                int ni2 = (int)((sp >> 32) & 0x3FFFFFFF);
                // Within one payload the first /Game/ path wins. Entries sharing a name overwrite
                // earlier results.
                if (ni2 < pathsTab.Length && pathsTab[ni2].StartsWith("/Game/")) { result[comp] = pathsTab[ni2]; break; }
            }
        }
        return result;
    }

    /// <summary>
    /// Maps each bone name to its world rotation-and-sign-scale matrix and its world translation.
    /// </summary>
    public static Dictionary<string, (Matrix4x4 m, Vector3 p)> Skeleton(byte[] b) {
        var (names, pos) = Names(b);
        var result = new Dictionary<string, (Matrix4x4, Vector3)>();
        // A transform is 10 doubles: a quaternion, a translation, then a scale. It passes if the
        // quaternion is unit length within 1e-3, each scale magnitude is in [1e-3, 1000], and each
        // translation component is within 5000.
        bool IsTransform(int o) {
            if (o + 80 > b.Length) return false;
            double qq = F64(b, o), qx = F64(b, o + 8), qy = F64(b, o + 16), qz = F64(b, o + 24);
            if (Math.Abs(qq * qq + qx * qx + qy * qy + qz * qz - 1) > 1e-3) return false;
            for (int i = 7; i < 10; i++) { double v = Math.Abs(F64(b, o + 8 * i)); if (v is < 1e-3 or > 1000) return false; }
            for (int i = 4; i < 7; i++) if (Math.Abs(F64(b, o + 8 * i)) > 5000) return false;
            return true;
        }
        int poff = -1, n = 0;
        // The first offset after the name table holding a count of 2 to 600, followed by that many
        // valid transforms, gives the bone transform array.
        for (int o = pos; o < b.Length - 84 && poff < 0; o++) {
            uint cnt = U32(b, o);
            if (cnt is >= 2 and <= 600 && IsTransform(o + 4)) { bool ok = true;
                for (int i = 0; i < cnt && ok; i++) ok = IsTransform(o + 4 + 80 * i);
                if (ok) { poff = o; n = (int)cnt; } }
        }
        if (poff < 0) return result;
        // Find the serialized bone info array: u32 count + count × 12-byte entries (name idx, num, parent)
        // with valid name indices; parent always references an earlier entry.
        List<(string Name, int Parent)>? arr = null;
        for (int p = pos; p < b.Length - 8 && arr == null; p++) {
            // The bone info array must have the same count as the transform array and is also
            // searched from the name table's end.
            if (U32(b, p) != (uint)n) continue;
            var cand = new List<(string, int)>();
            bool ok = true;
            for (int i = 0; i < n && ok; i++) {
                int q = p + 4 + 12 * i;
                if (q + 12 > b.Length) { ok = false; break; }
                uint ni = U32(b, q), num = U32(b, q + 4); int parent = I32(b, q + 8);
                if (ni >= names.Count || num > 1000 || parent < -1 || parent >= i || (i == 0 && parent != -1)) { ok = false; break; }
                // A nonzero number adds a suffix of the number minus one, so num 3 turns "Spine"
                // into "Spine_2".
                cand.Add((names[(int)ni] + (num > 0 ? $"_{num - 1}" : ""), parent));
            }
            if (ok) arr = cand;
        }
        if (arr == null) return result;
        var world = new List<(Matrix4x4 M, Vector3 T)>();
        for (int i = 0; i < n; i++) {
            int o = poff + 4 + 80 * i;
            var q = new Quaternion((float)F64(b, o), (float)F64(b, o + 8), (float)F64(b, o + 16), (float)F64(b, o + 24));
            var t = new Vector3((float)F64(b, o + 32), (float)F64(b, o + 40), (float)F64(b, o + 48));
            var scale = new Vector3((float)F64(b, o + 56), (float)F64(b, o + 64), (float)F64(b, o + 72));
            scale = new Vector3(MathF.Sign(scale.X), MathF.Sign(scale.Y), MathF.Sign(scale.Z));  // keep mirroring, drop magnitude
            // System.Numerics uses row vectors, so the scale is applied before the rotation.
            var local = Matrix4x4.CreateScale(scale) * Matrix4x4.CreateFromQuaternion(q);
            var (nm, pi) = arr[i];
            if (pi < 0) world.Add((local, t));
            else { var (pm, pt) = world[pi]; world.Add((local * pm, Vector3.Transform(t, pm) + pt)); }
            // If two bones share a name, the later one replaces the earlier entry.
            result[nm] = world[i];
        }
        return result;
    }
}
