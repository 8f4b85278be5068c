/*
 * Serves JSON requests read one per line from standard input and writes one JSON reply or log
 * event per line to standard output, matching each reply to its request by the request's id. The
 * reading loop in Main parses each line and dispatches on its op field. Quick ops answer on the
 * reading thread, folder ops are queued on that folder's Worker, and folder listings and the
 * global prune run on pool threads, so replies can arrive out of order. The shared mounts and
 * workers maps are keyed by the normalized folder path. A folder must be mounted before ops that
 * look it up through Need.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Web.Script.Serialization;
using System.Diagnostics;


// Per-folder worker. Running each folder's ops on its own thread, in
// arrival order, means a frozen folder can only delay its own work;
// other folders keep going.
internal class Worker {
    /// <summary>
    /// Unbounded queue drained by the single thread started in the constructor, so actions posted
    /// here run one at a time in the order they were posted.
    /// </summary>
    readonly BlockingCollection<Action> q = new BlockingCollection<Action>();
    public Worker(string name) {
        new Thread(delegate() {
            foreach (Action a in q.GetConsumingEnumerable()) {
                // An exception from one action is logged and the loop goes on, so a failing op
                // does not stop later work for the same folder.
                try { a(); }
                catch (Exception e) { Program.Log("worker " + name + ": " + e.Message); }
            }
        }) { IsBackground = true, Name = name }.Start();
    }
    /// <summary>
    /// Adds the action and returns without waiting for it to run.
    /// </summary>
    public void Post(Action a) { q.Add(a); }
}

internal class Counters {
    internal static Dictionary<string, int> EntryCounts;
    internal static Dictionary<string, int> EntryTotals;
}

internal static class Program {
    /// <summary>
    /// Serializes all writes to standard output so that log lines and replies from different
    /// threads never interleave within a line.
    /// </summary>
    static readonly object outLock = new object();
    /// <summary>
    /// Lifts the serializer's default length cap so large replies, such as long listings or
    /// timelines, can be serialized.
    /// </summary>
    static readonly JavaScriptSerializer J = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    /// <summary>
    /// Keyed by the path RealOf produces and compared without regard to case, so differently cased
    /// spellings of one folder share a mount.
    /// </summary>
    static readonly Dictionary<string, Mount> mounts = new Dictionary<string, Mount>(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, Worker> workers = new Dictionary<string, Worker>(StringComparer.OrdinalIgnoreCase);

    public static void Log(string s) {
        lock (outLock) {
            // Log events carry ev set to log and no id, which lets the reader tell them apart from
            // replies.
            Console.Out.WriteLine(J.Serialize(new Dictionary<string, object> { { "ev", "log" }, { "msg", s } }));
            // Flushes after every line so the host sees each event at once instead of when a
            // buffer fills.
            Console.Out.Flush();
        }
    }

    static void Reply(object id, bool ok, object value) {
        var r = new Dictionary<string, object> { { "id", id }, { "ok", ok } };
        // Exactly one of value or error is set: Reply(7, false, "x") writes
        // {"id":7,"ok":false,"error":"x"}.
        r[ok ? "value" : "error"] = value;
        lock (outLock) {
            Console.Out.WriteLine(J.Serialize(r));
            Console.Out.Flush();
        }
    }

    static HashSet<string> Paths(Dictionary<string, object> r, string k) {
        object v;
        // An absent or null field gives null, which callers treat differently from an empty set.
        if (!r.TryGetValue(k, out v) || v == null) return null;
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var e = v as System.Collections.IEnumerable;
        // A string or other non-list value gives an empty set. Null items are skipped, and items
        // differing only in case collapse into one, so ["a.txt","A.TXT"] gives one member.
        if (e != null && !(v is string)) foreach (var o in e) if (o != null) set.Add(Convert.ToString(o));
        return set;
    }

    static string S(Dictionary<string, object> r, string k) {
        object v;
        if (!r.TryGetValue(k, out v) || v == null) return null;
        // Non-string values are turned into text, so JSON true becomes "True"; this is why flag
        // checks below accept both "True" and "true".
        return Convert.ToString(v);
    }

    // GetFullPath, not TrimEnd alone: the request may send the folder with
    // forward slashes, and a mount stored under one spelling must answer to
    // every spelling of the same folder.
    static string RealOf(Dictionary<string, object> r) { return Path.GetFullPath(S(r, "real") ?? "").TrimEnd('\\', '/'); }

    static Mount Need(Dictionary<string, object> r) {
        // Throws, and so yields an error reply, when the real field is missing or not a valid
        // path.
        var real = RealOf(r);
        Mount m;
        // The lock covers only the lookup; the returned mount is used outside it.
        lock (mounts) { if (!mounts.TryGetValue(real, out m)) throw new Exception("not mounted: " + real); }
        return m;
    }

    static Worker WorkerFor(string real) {
        lock (workers) {
            Worker w;
            // Creates one worker, with its own thread, the first time a folder path is seen, and
            // reuses it after that.
            if (!workers.TryGetValue(real, out w)) workers[real] = w = new Worker("folder " + real);
            return w;
        }
    }

    // Runs op on the folder's worker and replies when it finishes, so the
    // pipe carries the real outcome. A handler queued for a frozen folder
    // simply never replies until it thaws -- the host gives up at its
    // deadline and the pipe already moved on. A late reply with a fast run
    // means the worker was behind, not the volume.
    static void OnFolder(Dictionary<string, object> r, object id, Func<object> op) {
        // The op name and path are read on the reading thread, so a bad path fails before anything
        // is queued.
        var name = S(r, "op");
        var real = RealOf(r);
        // Started at posting time so that waited measures time spent queued behind this folder's
        // earlier work.
        var queued = Stopwatch.StartNew();
        WorkerFor(real).Post(delegate() {
            var waited = queued.ElapsedMilliseconds;
            var sw = Stopwatch.StartNew();
            try { Reply(id, true, op()); }
            catch (Exception e) { Reply(id, false, e.Message); }
            // Example: 1500 ms queued plus 700 ms running gives 2200 ms, which exceeds 2000 and is
            // logged. The reply has already been sent by then.
            var total = waited + sw.ElapsedMilliseconds;
            if (total > 2000) Log("slow " + name + " " + real + ": waited " + waited + " ms behind this folder's earlier work, then ran " + sw.ElapsedMilliseconds + " ms");
        });
    }

    // Runs fn on the folder's worker and waits up to ms for it; a folder
    // that does not answer in time yields null.
    static T OnFolderWait<T>(Mount m, Func<T> fn, int ms) where T : class {
        // T is a reference type so that null can mean no answer; a timeout, an exception thrown by
        // fn and fn returning null all give null to the caller.
        T res = null;
        var done = new ManualResetEventSlim();
        WorkerFor(m.Real).Post(delegate() {
            // The finally signals the waiting caller even when fn throws; the exception itself
            // then reaches the worker's log.
            try { res = fn(); }
            finally { done.Set(); }
        });
        // On timeout fn stays queued and may still run later, but its result is no longer read.
        if (!done.Wait(ms)) return null;
        return res;
    }

    static int Main(string[] args) {
        // UTF-8 without a byte order mark, so the first line on each pipe starts with the JSON
        // itself.
        Console.OutputEncoding = new UTF8Encoding(false);
        Console.InputEncoding = new UTF8Encoding(false);
        {
            int t;
            // Only a positive integer overrides the per-file timeout; a missing, non-numeric or
            // non-positive value leaves the default.
            if (int.TryParse(Environment.GetEnvironmentVariable("ZENRAVIO_SHADOW_FILE_TIMEOUT_MS") ?? "", out t) && t > 0)
                Mount.FileTimeoutMs = t;
        }
        bool testMode = Environment.GetEnvironmentVariable("ZENRAVIO_SHADOW_TEST") == "1";
        // Each test setting is read only when the test flag is exactly "1"; otherwise the Mount
        // defaults stay in place.
        if (testMode)
            Mount.TestHang = Environment.GetEnvironmentVariable("ZENRAVIO_SHADOW_TEST_HANG");
        if (testMode)
            Mount.TestInPlace = Environment.GetEnvironmentVariable("ZENRAVIO_SHADOW_TEST_INPLACE") == "1";
        if (testMode)
            Mount.TestTrace = Environment.GetEnvironmentVariable("ZENRAVIO_SHADOW_TEST_TRACE") == "1";
        if (testMode) {
            int n;
            if (int.TryParse(Environment.GetEnvironmentVariable("ZENRAVIO_SHADOW_TEST_REGISTER_FAIL") ?? "", out n))
                Mount.TestRegisterFail = n;
        }
        // Tells the host the process is ready to read requests and gives its process id.
        Log("zenravio-shadow ready pid=" + Process.GetCurrentProcess().Id);
        string line;
        // Runs until standard input reaches end of file, which means the host has closed the pipe.
        while ((line = Console.In.ReadLine()) != null) {
            if (line.Trim().Length == 0) continue;
            object id = null;
            Dictionary<string, object> req;
            try {
                req = J.Deserialize<Dictionary<string, object>>(line);
                req.TryGetValue("id", out id);
            } catch (Exception e) {
                // An unparseable line gets a reply with a null id because its id could not be
                // read.
                Reply(null, false, "bad request: " + e.Message);
                continue;
            }
            try {
                var op = S(req, "op");
                switch (op) {
                    case "ping": Reply(id, true, "pong"); break;
                    // Mounting runs on the folder's own worker, so two mount requests for one
                    // folder are handled one after the other and the second finds the mount the
                    // first stored.
                    case "mount": OnFolder(req, id, delegate() {
                        var real = RealOf(req);
                        Mount m; bool created = false;
                        lock (mounts) { mounts.TryGetValue(real, out m); }
                        if (m == null) {
                            m = new Mount(real, S(req, "dir"));
                            object dh;
                            // Convert.ToInt64 accepts either a JSON number or numeric text here.
                            if (req.TryGetValue("dehydrateOver", out dh)) m.DehydrateOver = Convert.ToInt64(dh);
                            m.LegacyRecover = S(req, "legacy") == "True" || S(req, "legacy") == "true";
                            m.Connect();
                            // The mount is stored only after Connect returns; if Connect throws,
                            // nothing is stored and the error becomes the reply.
                            lock (mounts) { mounts[real] = m; }
                            created = true;
                            Log("mounted " + real + " -> " + m.View + (m.InPlace ? " (in-place: cloud folder)" : ""));
                        }
                        // Recovery and history warming run only when this request created the
                        // mount; a repeat mount reports just view and inPlace.
                        var r = created ? m.Recover() : null;
                        if (created) m.WarmHistory();
                        var o = new Dictionary<string, object> { { "view", m.View }, { "inPlace", m.InPlace } };
                        if (r != null) o["recovered"] = r;
                        if (created && m.RegisterRetries != null) o["registerRetries"] = m.RegisterRetries;
                        return o;
                    }); break;
                    // Called directly on the reading thread rather than queued, so its reply does
                    // not wait behind the folder's queued work.
                    case "begin": { var m = Need(req); Reply(id, true, m.Begin()); break; }

                    case "end": {
                        var folder = Need(req);
                        var tool = S(req, "tool");
                        var label = S(req, "label");
                        var turn = S(req, "turn");
                        HashSet<string> only = Paths(req, "only"); // null = do not know; empty = nothing
                        var others = Paths(req, "others");
                        // Runs at once on the reading thread, ahead of any work still queued for
                        // this folder, while End itself waits its turn on the worker.
                        folder.NoteEnding();
                        OnFolder(req, id, delegate() { return folder.End(tool, label, turn, only, others); });
                        break;
                    }
                    case "timeline": {
                        var m = Need(req);
                        // Tail, not the whole file: a long session's log can
                        // grow large, and only its end is wanted.
                        int limit = (int)Convert.ToInt64(S(req, "limit") ?? "200");
                        OnFolder(req, id, delegate() { return m.Tail(limit); });
                        break;
                    }
                    case "restore": {
                        var folder = Need(req);
                        var entry = S(req, "entry");
                        var path = S(req, "path");
                        OnFolder(req, id, delegate() {
                            // Busy is checked when the worker reaches this op, not when the
                            // request arrived, so it reflects the state after earlier queued work.
                            if (folder.Busy) throw new Exception("wait for the running command to finish");
                            return folder.Restore(entry, path);
                        });
                        break;
                    }
                    case "rewind": {
                        var folder = Need(req);
                        var entry = S(req, "entry");
                        OnFolder(req, id, delegate() {
                            if (folder.Busy) throw new Exception("wait for the running command to finish");
                            return folder.Rewind(entry);
                        });
                        break;
                    }
                    case "prune": {
                        var m = Need(req);
                        // Both limits default to 0 when their fields are absent.
                        long maxBytes = Convert.ToInt64(S(req, "maxBytes") ?? "0");
                        int days = (int)Convert.ToInt64(S(req, "maxAgeDays") ?? "0");
                        bool dehydrate = S(req, "dehydrate") == "True" || S(req, "dehydrate") == "true";
                        OnFolder(req, id, delegate() {
                            return m.Prune(maxBytes, days, dehydrate);
                        });
                        break;
                    }
                    case "status": {
                        var folder = Need(req);
                        OnFolder(req, id, delegate() { return folder.Status(); });
                        break;
                    }
                    case "list": {
                        // Takes the raw dir field and needs no mount; a missing dir makes the
                        // DirectoryInfo constructor throw, which is answered as an error.
                        var dir = S(req, "dir");
                        int max = (int)Convert.ToInt64(S(req, "max") ?? "10000");
                        // The listed folder can be a cloud drive too: each
                        // listing may block as long as it likes; the host's
                        // timeout is the whole contract.
                        Task.Run(delegate() {
                            try {
                                var arr = new List<object[]>();
                                bool more = false;
                                var d = new DirectoryInfo(dir);
                                var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                                foreach (var fi in d.EnumerateFileSystemInfos()) {
                                    // more is true only when an entry exists beyond max: with max
                                    // 2, a third entry sets it, while exactly two entries leave it
                                    // false.
                                    if (arr.Count >= max) { more = true; break; }
                                    var a = fi.Attributes;
                                    bool isDir = (a & FileAttributes.Directory) != 0;
                                    bool link = (a & FileAttributes.ReparsePoint) != 0;
                                    // Each row is name, kind, size and modification time in
                                    // milliseconds since the Unix epoch. Reparse points report
                                    // kind "?" and size 0, and directories report size 0.
                                    arr.Add(new object[] { fi.Name, link ? "?" : (isDir ? "d" : "f"), (isDir || link) ? 0L : ((FileInfo)fi).Length, (fi.LastWriteTimeUtc - epoch).TotalMilliseconds });
                                }
                                Reply(id, true, new Dictionary<string, object> { { "entries", arr }, { "more", more } });
                            } catch (Exception e) { Reply(id, false, e.Message); }
                        });
                        break;
                    }
                    case "prune_global": {
                        // Budget across all known folders: drop entries
                        // until the total fits maxBytes.
                        var maxBytes = Convert.ToInt64(S(req, "maxBytes") ?? "0");
                        // Off the op pipe: this reviews every connected
                        // folder and would otherwise wedge later ops behind it.
                        // The scan and the drops run on a pool thread. Each folder's part still
                        // runs on that folder's worker, one folder at a time.
                        Task.Run(delegate() { try {
                            List<Mount> all;
                            lock (mounts) all = mounts.Values.ToList();
                            // A folder that does not answer in time is left
                            // out of the listing.
                            var rows = new List<Tuple<Mount, string, long, long>>();
                            foreach (var m in all) {
                                // Each folder is asked in turn on its own worker, waiting up to 60
                                // seconds. Each row carries the mount, an entry id, a sort key and
                                // a byte size.
                                var part = OnFolderWait(m, delegate() {
                                    var ms = new List<Tuple<Mount, string, long, long>>();
                                    var xs = m.EntryRows();
                                    if (xs != null) foreach (var x in xs)
                                        ms.Add(Tuple.Create(m, x.Item1, x.Item2, x.Item3));
                                    return ms;
                                }, 60000);
                                if (part != null) rows.AddRange(part);
                            }
                            long total = rows.Sum(x => x.Item4);
                            int dropped = 0;
                            if (maxBytes > 0 && total > maxBytes) {
                                var per = new Dictionary<Mount, HashSet<string>>();
                                // Rows with the smallest sort key go first. Example: maxBytes 100
                                // and sizes 60, 50 and 40 with keys 1, 2 and 3 give a total of
                                // 150; dropping key 1 leaves 90, and the next pass stops.
                                foreach (var x in rows.OrderBy(x => x.Item3)) {
                                    if (total <= maxBytes) break;
                                    HashSet<string> s;
                                    if (!per.TryGetValue(x.Item1, out s)) per[x.Item1] = s = new HashSet<string>();
                                    s.Add(x.Item2);
                                    // The running total is updated from the planned drops, so
                                    // bytes in the reply is the total those drops would leave and
                                    // is not re-measured afterwards.
                                    total -= x.Item4;
                                }
                                foreach (var kv in per) {
                                    var m = kv.Key;
                                    var ids = kv.Value;
                                    // Each folder gets up to 120 seconds, and only counts returned
                                    // in time are added to dropped.
                                    var r = OnFolderWait<object>(m, delegate() { return m.DropEntries(ids); }, 120000);
                                    if (r != null) dropped += (int)r;
                                }
                            }
                            int folders;
                            // Counts the folders mounted now, including any that did not answer
                            // the scan.
                            lock (mounts) folders = mounts.Count;
                            Reply(id, true, new Dictionary<string, object> { { "dropped", dropped }, { "bytes", total }, { "folders", folders } });
                        } catch (Exception e) { Reply(id, false, e.Message); } }); break;
                    }
                    case "unmount": {
                        var real = RealOf(req);
                        var forget = S(req, "forget") == "True" || S(req, "forget") == "true";
                        OnFolder(req, id, delegate() {
                            Mount m;
                            // Removing the mount on the worker lets ops queued earlier for this
                            // folder finish first. Requests that arrive after this has run fail in
                            // Need.
                            lock (mounts) { mounts.TryGetValue(real, out m); mounts.Remove(real); }
                            if (m != null) m.Disconnect(forget);
                            // Replies true whether or not the folder was mounted.
                            return true;
                        });
                        break;
                    }
                    case "reset": {
                        var real = RealOf(req);
                        OnFolder(req, id, delegate() {
                            Mount m;
                            lock (mounts) { mounts.TryGetValue(real, out m); mounts.Remove(real); }
                            // Same ordering as unmount, but calls ResetView on the mount it
                            // removes instead of Disconnect.
                            if (m != null) m.ResetView();
                            return true;
                        });
                        break;
                    }
                    case "shutdown": {
                        List<Mount> all;
                        // The map is emptied under the lock, and each mount is disconnected
                        // outside it, on the reading thread.
                        lock (mounts) { all = mounts.Values.ToList(); mounts.Clear(); }
                        // A failure in one disconnect is ignored so that the remaining mounts are
                        // still disconnected.
                        foreach (var m in all) { try { m.Disconnect(false); } catch (Exception) {} }
                        Reply(id, true, true);
                        // Returns without waiting for folder queues; their threads are background
                        // threads and end with the process.
                        return 0;
                    }
                    case "test_freeze":
                        if (!testMode) throw new Exception("unknown op " + op);
                        // Blocks the reading thread for good, so no later request is read or
                        // answered.
                        Thread.Sleep(Timeout.Infinite);
                        break;
                    default:
                        // A missing op also lands here, because switching on a null string matches
                        // no case.
                        throw new Exception("unknown op " + op);
                }
            } catch (Exception e) {
                // Any exception thrown while dispatching on the reading thread becomes an error
                // reply carrying the request's id.
                Reply(id, false, e.Message);
            }
        }
        List<Mount> rest;
        lock (mounts) { rest = mounts.Values.ToList(); }
        // When input closes, the remaining mounts are disconnected with forget off, each failure
        // ignored as at shutdown.
        foreach (var m in rest) { try { m.Disconnect(false); } catch (Exception) {} }
        return 0;
    }
}
