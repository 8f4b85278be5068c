using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

// One watched folder: its shadow copy (base/), the before-versions of each entry (store/<id>),
// the timeline and the view that shows them. Everything but Begin, NoteEnding and the Cloud
// Files callbacks runs on the folder's worker.
internal class Mount {
    public static int FileTimeoutMs = 30000;
    public static string TestHang;
    public static bool TestInPlace, TestTrace;
    public static int TestRegisterFail;

    static readonly JavaScriptSerializer J = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    static readonly StringComparer cmp = StringComparer.OrdinalIgnoreCase;
    static readonly char sep = Path.DirectorySeparatorChar;
    static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public readonly string Real;
    public string View;
    public bool InPlace, LegacyRecover;
    public long DehydrateOver;
    public int? RegisterRetries;

    readonly string dir, baseDir, store, tl, runFile;
    readonly List<Dictionary<string, object>> entries = new List<Dictionary<string, object>>();
    readonly object gate = new object();
    string final;
    bool hadBase, connected;
    int running;
    long ended, key;
    // Native code calls these through the connection; see Native.CfCallback.
    Native.CfCallback fetchData, fetchPlaceholders;
    Native.CF_CALLBACK_REGISTRATION[] table;

    public Mount(string real, string dir) {
        Real = real;
        this.dir = Path.GetFullPath(dir).TrimEnd(sep);
        baseDir = Path.Combine(this.dir, "base");
        store = Path.Combine(this.dir, "store");
        tl = Path.Combine(this.dir, "timeline.jsonl");
        runFile = Path.Combine(this.dir, "running");
    }

    public bool Busy { get { lock (gate) return running > 0; } }

    static long Now() { return (long)(DateTime.UtcNow - epoch).TotalMilliseconds; }

    public void Connect() {
        hadBase = Directory.Exists(baseDir);
        Directory.CreateDirectory(baseDir);
        Directory.CreateDirectory(store);
        if (File.Exists(tl))
            foreach (var l in File.ReadAllLines(tl))
                if (l.Trim().Length > 0) entries.Add(J.Deserialize<Dictionary<string, object>>(l));
        final = Native.FinalPath(Real);
        if (!hadBase) foreach (var kv in Diff(new[] { "" })) Take(kv.Key, kv.Value, null);
        // A folder that another provider already syncs cannot hold a sync root of ours, so its
        // old versions are shown as plain files in store/.
        InPlace = TestInPlace || RootInfo(dir) != null;
        View = InPlace ? store : Path.Combine(dir, "view");
        if (InPlace) return;
        Directory.CreateDirectory(View);
        Register();
        fetchData = FetchData;
        fetchPlaceholders = FetchPlaceholders;
        table = new[] {
            new Native.CF_CALLBACK_REGISTRATION { Type = Native.CB_FETCH_DATA, Callback = Marshal.GetFunctionPointerForDelegate(fetchData) },
            new Native.CF_CALLBACK_REGISTRATION { Type = Native.CB_FETCH_PLACEHOLDERS, Callback = Marshal.GetFunctionPointerForDelegate(fetchPlaceholders) },
            new Native.CF_CALLBACK_REGISTRATION { Type = Native.CB_NONE }
        };
        // 2 | 4: callbacks carry the requesting process and the full path, for the trace.
        int hr = Native.CfConnectSyncRoot(View, table, IntPtr.Zero, 2 | 4, out key);
        if (hr != 0) throw new Exception("connecting " + View + " failed: 0x" + hr.ToString("x8"));
        connected = true;
    }

    // Windows can apply other policies than the ones asked for, and a root left that way does not
    // serve its files right, so each try is checked against what the registration applied.
    void Register() {
        var pol = new Native.CF_SYNC_POLICIES { HydrationPrimary = 2, PopulationPrimary = 2 };
        pol.StructSize = Marshal.SizeOf(pol);
        var reg = new Native.CF_SYNC_REGISTRATION { ProviderName = "zenravio-shadow", ProviderVersion = "1.0" };
        reg.StructSize = Marshal.SizeOf(reg);
        for (int n = 1; ; n++) {
            int hr = n <= TestRegisterFail ? unchecked((int)0x80004005) : Native.CfRegisterSyncRoot(View, ref reg, ref pol, 0);
            if (hr == 0) {
                var got = RootInfo(View);
                if (got == null || BitConverter.ToUInt16(got, 8) != pol.HydrationPrimary || BitConverter.ToUInt16(got, 12) != pol.PopulationPrimary || BitConverter.ToInt32(got, 16) != pol.InSync)
                    hr = unchecked((int)0x80004005);
            }
            if (TestTrace) Program.Log("register " + View + " try " + n + ": 0x" + hr.ToString("x8"));
            if (hr == 0) {
                if (n > 1) RegisterRetries = n - 1;
                return;
            }
            Native.CfUnregisterSyncRoot(View);
            if (n == 5) throw new Exception("registering " + View + " failed: 0x" + hr.ToString("x8"));
            Thread.Sleep(500);
        }
    }

    // The first 20 bytes of the sync root's standard info for path (policies at 8, 12 and 16),
    // or null when path is under no sync root. The buffer has room for another provider's
    // identity, which may be up to 64 KB.
    static byte[] RootInfo(string path) {
        const int len = 70000;
        var buf = Marshal.AllocHGlobal(len);
        try {
            int ret;
            if (Native.CfGetSyncRootInfoByPath(path, 1, buf, len, out ret) != 0) return null;
            var b = new byte[20];
            Marshal.Copy(buf, b, 0, 20);
            return b;
        } finally { Marshal.FreeHGlobal(buf); }
    }

    public object Recover() {
        object r = null;
        if (File.Exists(runFile) || (LegacyRecover && hadBase)) {
            NoteEnding();
            r = End("recover", null, null, null, null);
        }
        if (File.Exists(runFile)) File.Delete(runFile);
        return r;
    }

    public void WarmHistory() {
        foreach (var e in entries) {
            var id = (string)e["id"];
            if (!Directory.Exists(Path.Combine(View, id))) Fill(id);
        }
    }

    public bool Begin() {
        lock (gate) {
            running++;
            File.WriteAllText(runFile, "");
        }
        return true;
    }

    public void NoteEnding() {
        lock (gate) {
            if (running > 0) running--;
            ended = Now();
        }
    }

    public object End(string tool, string label, string turn, HashSet<string> only, HashSet<string> others) {
        try {
            if (others != null) foreach (var kv in Diff(others.Select(Rel)).OrderBy(kv => kv.Value != "deleted")) Take(kv.Key, kv.Value, null);
            var ch = Diff(only == null ? new[] { "" } : only.Select(Rel));
            if (ch.Count == 0) return null;
            var id = (entries.Count == 0 ? 1 : entries.Max(x => long.Parse((string)x["id"])) + 1).ToString();
            var sd = Path.Combine(store, id);
            var files = new List<object>();
            // Deletions go first: where a folder became a file or a file a folder, base/ lets go of
            // the old form before the new one comes in. The entry keeps the sorted order.
            foreach (var kv in ch) if (kv.Value == "deleted") Take(kv.Key, kv.Value, sd);
            foreach (var kv in ch)
                if (kv.Value == "deleted" || Take(kv.Key, kv.Value, sd)) files.Add(new Dictionary<string, object> { { "path", kv.Key }, { "change", kv.Value } });
            if (files.Count == 0) return null;
            long t;
            lock (gate) t = ended;
            var e = new Dictionary<string, object> {
                { "id", id }, { "time", t }, { "tool", tool }, { "label", label }, { "turn", turn },
                { "files", files }, { "bytes", Size(sd) }
            };
            entries.Add(e);
            File.AppendAllText(tl, J.Serialize(e) + "\n");
            Fill(id);
            return e;
        } finally {
            lock (gate) if (running == 0 && File.Exists(runFile)) File.Delete(runFile);
        }
    }

    // Path of p relative to Real. The host may send it relative, or absolute under Real or under
    // Real's final path (the same folder through a link or another drive); null when outside.
    string Rel(string p) {
        var full = Path.GetFullPath(Path.Combine(Real, p)).TrimEnd(sep);
        foreach (var root in new[] { Real, final }) {
            if (root == null) continue;
            if (cmp.Equals(full, root)) return "";
            if (full.StartsWith(root + sep, StringComparison.OrdinalIgnoreCase)) return full.Substring(root.Length + 1);
        }
        return null;
    }

    // What differs between real and base/ under each relative path (a file, or a folder and
    // everything below it): added, modified or deleted, by relative path.
    SortedDictionary<string, string> Diff(IEnumerable<string> rels) {
        var now = new Dictionary<string, FileInfo>(cmp);
        var was = new Dictionary<string, FileInfo>(cmp);
        foreach (var r in rels) {
            if (r == null) continue;
            Files(Real, r, now);
            Files(baseDir, r, was);
        }
        var d = new SortedDictionary<string, string>(cmp);
        foreach (var kv in now) {
            FileInfo b;
            if (!was.TryGetValue(kv.Key, out b)) d[kv.Key] = "added";
            // Under a microsecond apart is the same time: Mono sets base/'s times to the microsecond.
            else if (b.Length != kv.Value.Length || Math.Abs((b.LastWriteTimeUtc - kv.Value.LastWriteTimeUtc).Ticks) >= 10) d[kv.Key] = "modified";
        }
        foreach (var k in was.Keys) if (!now.ContainsKey(k)) d[k] = "deleted";
        return d;
    }

    void Files(string root, string rel, Dictionary<string, FileInfo> into) {
        var full = rel.Length == 0 ? root : Path.Combine(root, rel);
        if (File.Exists(full)) into[rel] = new FileInfo(full);
        else if (Directory.Exists(full)) Walk(root, full, into);
    }

    void Walk(string root, string d, Dictionary<string, FileInfo> into) {
        // The store may live inside the folder it watches.
        if (cmp.Equals(d.TrimEnd(sep), dir)) return;
        foreach (var f in new DirectoryInfo(d).GetFiles()) into[f.FullName.Substring(root.Length + 1)] = f;
        foreach (var s in Directory.GetDirectories(d)) Walk(root, s, into);
    }

    // Brings base/'s copy of rel up to date with real: its old file moves to sd (or is dropped
    // when sd is null) and real's file is copied in. False when real's file did not read in time,
    // and then base/ is left as it was, so the next end sees the change again.
    bool Take(string rel, string change, string sd) {
        byte[] data = null;
        var t = DateTime.MinValue;
        if (change != "deleted") {
            var fi = new FileInfo(Path.Combine(Real, rel));
            t = fi.LastWriteTimeUtc;
            data = ReadReal(fi.FullName, rel);
            if (data == null) return false;
        }
        var b = Path.Combine(baseDir, rel);
        if (change != "added") {
            if (sd == null) File.Delete(b);
            else {
                var s = Path.Combine(sd, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(s));
                File.Move(b, s);
            }
        }
        if (data != null) {
            // A folder that real replaced with this file holds only emptied folders by now.
            if (Directory.Exists(b)) Directory.Delete(b, true);
            Write(b, data, t);
        }
        return true;
    }

    // Off the worker: a file of a frozen cloud drive can block its reader for good, and this
    // end must go on without it.
    static byte[] ReadReal(string full, string rel) {
        var task = Task.Run(delegate() {
            if (TestHang != null && rel == TestHang) Thread.Sleep(Timeout.Infinite);
            return File.ReadAllBytes(full);
        });
        if (!task.Wait(FileTimeoutMs)) {
            Program.Log("timed out reading " + full);
            return null;
        }
        return task.Result;
    }

    // base/ keeps real's write time, which is how the next end tells a file changed.
    static void Write(string path, byte[] data, DateTime t) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
        File.SetLastWriteTimeUtc(path, t);
    }

    static long Size(string d) {
        return Directory.Exists(d) ? new DirectoryInfo(d).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
    }

    // Gives entry id its view/<id>. In place the view is store/ itself; else each old file is
    // copied in and made an in-sync placeholder whose identity is its path under store/.
    void Fill(string id) {
        var sd = Path.Combine(store, id);
        Directory.CreateDirectory(Path.Combine(View, id));
        if (InPlace || !Directory.Exists(sd)) return;
        foreach (var f in Directory.GetFiles(sd, "*", SearchOption.AllDirectories)) {
            var rel = f.Substring(store.Length + 1);
            var v = Path.Combine(View, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(v));
            File.Copy(f, v, true);
            var ident = Marshal.StringToHGlobalUni(rel);
            try {
                using (var h = Open(v)) {
                    int hr = Native.CfConvertToPlaceholder(h, ident, rel.Length * 2, 1, IntPtr.Zero, IntPtr.Zero);
                    if (hr != 0) Program.Log("placeholder " + v + " failed: 0x" + hr.ToString("x8"));
                    else if (DehydrateOver > 0 && new FileInfo(v).Length > DehydrateOver) Dehydrate(h, v);
                }
            } finally { Marshal.FreeHGlobal(ident); }
        }
    }

    // Read and write access, shared, existing files only.
    static Microsoft.Win32.SafeHandles.SafeFileHandle Open(string path) {
        return Native.CreateFileW(path, 0xC0000000, 7, IntPtr.Zero, 3, 0, IntPtr.Zero);
    }

    static bool Dehydrate(Microsoft.Win32.SafeHandles.SafeFileHandle h, string path) {
        int hr = Native.CfDehydratePlaceholder(h, 0, -1, 0, IntPtr.Zero);
        if (hr != 0) Program.Log("dehydrate " + path + " failed: 0x" + hr.ToString("x8"));
        return hr == 0;
    }

    void Trace(string what, IntPtr info) {
        if (!TestTrace) return;
        var pi = Marshal.ReadIntPtr(info, Native.CI_PROCINFO);
        Program.Log("callback " + what + " " + Marshal.PtrToStringUni(Marshal.ReadIntPtr(info, Native.CI_PATH)) + " pid=" + (pi == IntPtr.Zero ? 0 : Marshal.ReadInt32(pi, 4)));
    }

    // Serves a placeholder's data from store/, the file its identity names.
    void FetchData(IntPtr info, IntPtr p) {
        try {
            Trace("fetch data", info);
            var rel = Marshal.PtrToStringUni(Marshal.ReadIntPtr(info, Native.CI_FILEID), Marshal.ReadInt32(info, Native.CI_FILEIDLEN) / 2);
            long off = Marshal.ReadInt64(p, 16), len = Marshal.ReadInt64(p, 24);
            var src = Path.Combine(store, rel);
            var buf = new byte[len];
            int n = 0, status = 0;
            if (!File.Exists(src)) status = Native.STATUS_NOT_IN_SYNC;
            else try {
                using (var fs = File.OpenRead(src)) {
                    fs.Position = off;
                    for (int k; n < len && (k = fs.Read(buf, n, (int)len - n)) > 0; ) n += k;
                }
            } catch (Exception) { status = Native.STATUS_ACCESS_DENIED; }
            var h = GCHandle.Alloc(buf, GCHandleType.Pinned);
            try { Execute(info, Native.OP_TRANSFER_DATA, status, h.AddrOfPinnedObject(), off, n); }
            finally { h.Free(); }
        } catch (Exception e) { Program.Log("fetch data: " + e.Message); }
    }

    // Every placeholder is made when its entry is, so there is never anything more to list;
    // flag 2 tells Windows not to ask again for that folder.
    void FetchPlaceholders(IntPtr info, IntPtr p) {
        try {
            Trace("fetch placeholders", info);
            Execute(info, Native.OP_TRANSFER_PLACEHOLDERS, 0, IntPtr.Zero, 0, 0);
        } catch (Exception e) { Program.Log("fetch placeholders: " + e.Message); }
    }

    // CF_OPERATION_PARAMETERS (40 bytes): ParamSize 0, Flags 8, CompletionStatus 12, then for
    // TransferData Buffer 16 / Offset 24 / Length 32; for TransferPlaceholders all zero but Flags.
    static void Execute(IntPtr info, int op, int status, IntPtr data, long off, long len) {
        var oi = new Native.CF_OPERATION_INFO {
            Type = op,
            ConnectionKey = Marshal.ReadInt64(info, Native.CI_CONNKEY),
            TransferKey = Marshal.ReadInt64(info, Native.CI_TRANSFER),
            RequestKey = Marshal.ReadInt64(info, Native.CI_REQUEST)
        };
        oi.StructSize = Marshal.SizeOf(oi);
        var p = Marshal.AllocHGlobal(40);
        try {
            for (int i = 0; i < 40; i += 8) Marshal.WriteInt64(p, i, 0);
            Marshal.WriteInt32(p, 0, 40);
            Marshal.WriteInt32(p, 12, status);
            if (op == Native.OP_TRANSFER_DATA) {
                Marshal.WriteIntPtr(p, 16, data);
                Marshal.WriteInt64(p, 24, off);
                Marshal.WriteInt64(p, 32, len);
            } else Marshal.WriteInt32(p, 8, 2);
            int hr = Native.CfExecute(ref oi, p);
            if (hr != 0) Program.Log("CfExecute " + op + " failed: 0x" + hr.ToString("x8"));
        } finally { Marshal.FreeHGlobal(p); }
    }

    public object Tail(int limit) {
        return entries.Skip(Math.Max(0, entries.Count - limit)).ToList();
    }

    Dictionary<string, object> Find(string id) {
        var e = entries.FirstOrDefault(x => (string)x["id"] == id);
        if (e == null) throw new Exception("no entry " + id);
        return e;
    }

    static IEnumerable<Dictionary<string, object>> FilesOf(Dictionary<string, object> e) {
        return ((IEnumerable)e["files"]).Cast<Dictionary<string, object>>();
    }

    // Writes entry e's before-version of rel into real and base/: the old file for a modified or
    // deleted one, no file for an added one.
    void Put(Dictionary<string, object> e, string rel, string change) {
        var r = Path.Combine(Real, rel);
        var b = Path.Combine(baseDir, rel);
        if (change == "added") {
            if (File.Exists(r)) File.Delete(r);
            if (File.Exists(b)) File.Delete(b);
            return;
        }
        var data = File.ReadAllBytes(Path.Combine(store, (string)e["id"], rel));
        Directory.CreateDirectory(Path.GetDirectoryName(r));
        File.WriteAllBytes(r, data);
        Write(b, data, File.GetLastWriteTimeUtc(r));
    }

    public object Restore(string entry, string path) {
        var e = Find(entry);
        var rel = Rel(path ?? "");
        foreach (var f in FilesOf(e))
            if (cmp.Equals((string)f["path"], rel)) {
                Put(e, (string)f["path"], (string)f["change"]);
                return f["path"];
            }
        throw new Exception(path + " is not in entry " + entry);
    }

    public object Rewind(string entry) {
        var gone = entries.Skip(entries.IndexOf(Find(entry))).ToList();
        int n = 0;
        for (int i = gone.Count - 1; i >= 0; i--)
            foreach (var f in FilesOf(gone[i])) { Put(gone[i], (string)f["path"], (string)f["change"]); n++; }
        DropEntries(new HashSet<string>(gone.Select(x => (string)x["id"])));
        return new Dictionary<string, object> { { "rewound", gone.Count }, { "files", n } };
    }

    static long Bytes(Dictionary<string, object> e) { return Convert.ToInt64(e["bytes"]); }
    static long Time(Dictionary<string, object> e) { return Convert.ToInt64(e["time"]); }

    public object Prune(long maxBytes, int days, bool dehydrate) {
        var drop = new HashSet<string>();
        long cut = Now() - days * 86400000L, total = 0;
        foreach (var e in entries)
            if (days > 0 && Time(e) < cut) drop.Add((string)e["id"]);
            else total += Bytes(e);
        foreach (var e in entries) {
            if (maxBytes <= 0 || total <= maxBytes) break;
            if (drop.Add((string)e["id"])) total -= Bytes(e);
        }
        int dropped = DropEntries(drop), dh = 0;
        if (dehydrate && !InPlace)
            foreach (var f in Directory.GetFiles(View, "*", SearchOption.AllDirectories))
                using (var h = Open(f)) if (Dehydrate(h, f)) dh++;
        return new Dictionary<string, object> { { "dropped", dropped }, { "bytes", total }, { "entries", entries.Count }, { "dehydrated", dh } };
    }

    public List<Tuple<string, long, long>> EntryRows() {
        return entries.Select(e => Tuple.Create((string)e["id"], Time(e), Bytes(e))).ToList();
    }

    public int DropEntries(HashSet<string> ids) {
        var gone = entries.Where(e => ids.Contains((string)e["id"])).ToList();
        foreach (var e in gone) {
            entries.Remove(e);
            foreach (var d in new[] { Path.Combine(store, (string)e["id"]), Path.Combine(View, (string)e["id"]) })
                if (Directory.Exists(d)) Directory.Delete(d, true);
        }
        if (gone.Count > 0) File.WriteAllLines(tl, entries.Select(e => J.Serialize(e)));
        return gone.Count;
    }

    public object Status() {
        return new Dictionary<string, object> {
            { "real", Real }, { "view", View }, { "inPlace", InPlace }, { "busy", Busy },
            { "entries", entries.Count }, { "bytes", entries.Sum(e => Bytes(e)) }
        };
    }

    public void Disconnect(bool forget) {
        if (connected) Native.CfDisconnectSyncRoot(key);
        connected = false;
        if (!forget) return;
        if (!InPlace) Native.CfUnregisterSyncRoot(View);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    public void ResetView() {
        Disconnect(false);
        if (InPlace) return;
        Native.CfUnregisterSyncRoot(View);
        if (Directory.Exists(View)) Directory.Delete(View, true);
    }
}
