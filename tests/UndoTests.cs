/*
 * Drives a Shadow instance with JSON requests keyed by op. Ok returns each result and Error
 * returns the failure message, and the tests check these against real files in a temporary folder
 * and its shadow directory. Each test mounts a folder, changes files, and closes the changes into
 * numbered timeline entries with end. The tests then exercise restore, rewind, prune,
 * prune_global, status, list, reset, unmount and shutdown. Entry ids count from 1 in each folder.
 * The byte totals that prune checks come from the old content kept for each change, so an added
 * file adds nothing.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class UndoTests {
    [Fact]
    public void RestoreBringsBackEachKindOfChange() {
        string dir;
        // The folder starts with m holding old and d holding gone; dir receives the shadow
        // directory path.
        var real = Shadow.Folder(out dir, "m", "old", "d", "gone");
        using (var s = new Shadow()) {
            s.Ok(new { op = "mount", real, dir });
            // begin marks a command as running, so the restore and rewind calls below are refused
            // until end closes the changes into entry 1.
            s.Ok(new { op = "begin", real });
            Shadow.Put(real, "m", "new");
            File.Delete(Path.Combine(real, "d"));
            Shadow.Put(real, "a", "added");
            Assert.Equal("wait for the running command to finish", s.Error(new { op = "restore", real, entry = "1", path = "m" }));
            Assert.Equal("wait for the running command to finish", s.Error(new { op = "rewind", real, entry = "1" }));
            s.Ok(new { op = "end", real, tool = "t" });
            // Paths may be relative to the folder or absolute, as d shows; restoring the added
            // file a deletes it.
            foreach (var f in new[] { "m", Path.Combine(real, "d"), "a" }) s.Ok(new { op = "restore", real, entry = "1", path = f });
            Assert.Equal("old", File.ReadAllText(Path.Combine(real, "m")));
            Assert.Equal("gone", File.ReadAllText(Path.Combine(real, "d")));
            Assert.False(File.Exists(Path.Combine(real, "a")));
            // base/ took the restored files too, so they are no new change.
            Assert.Equal(System.Text.Json.JsonValueKind.Null, s.Ok(new { op = "end", real, tool = "t" }).ValueKind);
            // Entry 9 does not exist and x was never changed in entry 1, so both requests fail
            // with these messages.
            Assert.Equal("no entry 9", s.Error(new { op = "restore", real, entry = "9", path = "m" }));
            Assert.Equal("x is not in entry 1", s.Error(new { op = "restore", real, entry = "1", path = "x" }));
        }
    }

    [Fact]
    public void RewindUndoesAnEntryAndAllLaterOnes() {
        string dir;
        // Entry 1 changes g to g1, entry 2 changes f to v1, and entry 3 changes f to v2 and adds
        // h.
        var real = Shadow.Folder(out dir, "f", "v0", "g", "g0");
        using (var s = new Shadow()) {
            s.Ok(new { op = "mount", real, dir });
            Shadow.Put(real, "g", "g1");
            s.Ok(new { op = "end", real, tool = "t" });
            Shadow.Put(real, "f", "v1");
            s.Ok(new { op = "end", real, tool = "t" });
            Shadow.Put(real, "f", "v2");
            Shadow.Put(real, "h", "h2");
            s.Ok(new { op = "end", real, tool = "t" });
            // Rewinding from entry 2 undoes entries 2 and 3, so rewound is 2 and files is 3 (f in
            // entry 2, then f and h in entry 3). f returns to its state before entry 2, v0, while
            // entry 1's g1 stays.
            var r = s.Ok(new { op = "rewind", real, entry = "2" });
            Assert.Equal(2, r.GetProperty("rewound").GetInt32());
            Assert.Equal(3, r.GetProperty("files").GetInt32());
            Assert.Equal("v0", File.ReadAllText(Path.Combine(real, "f")));
            Assert.Equal("g1", File.ReadAllText(Path.Combine(real, "g")));
            Assert.False(File.Exists(Path.Combine(real, "h")));
            Assert.Equal(new[] { "1" }, Shadow.Ids(s.Ok(new { op = "timeline", real })));
            // The rewound entries leave the timeline and their stored copies are deleted.
            Assert.False(Directory.Exists(Path.Combine(dir, "store", "3")));
        }
    }

    // Six entries: each file added (0 bytes), then modified (10, 20 and 30 bytes).
    static void ThreeEntries(Shadow s, string real) {
        foreach (var n in new[] { 10, 20, 30 }) {
            Shadow.Put(real, "f" + n, new string('x', n));
            s.Ok(new { op = "end", real, tool = "t" });
            Shadow.Put(real, "f" + n, "y");
            s.Ok(new { op = "end", real, tool = "t" });
        }
    }

    [Fact]
    public void PruneDropsOldEntriesThenOldestUntilTheSizeFits() {
        string dir;
        var real = Shadow.Folder(out dir);
        using (var s = new Shadow()) {
            s.Ok(new { op = "mount", real, dir });
            ThreeEntries(s, real);
            // Zero for both limits drops nothing, so zero acts as no limit here.
            var none = s.Ok(new { op = "prune", real, maxBytes = 0, maxAgeDays = 0 });
            Assert.Equal(0, none.GetProperty("dropped").GetInt32());
            // shutdown ends this instance so the timeline file can be edited before a second
            // instance mounts the same dir.
            s.Ok(new { op = "shutdown" });
        }
        // Entry 1 made ten days old.
        var tl = Path.Combine(dir, "timeline.jsonl");
        var lines = File.ReadAllLines(tl);
        // Relies on one JSON line per entry, in order, with time in Unix milliseconds; only the
        // first line's time is rewritten.
        lines[0] = Regex.Replace(lines[0], "\"time\":\\d+", "\"time\":" + (System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 10 * 86400000L));
        File.WriteAllLines(tl, lines);
        using (var s = new Shadow()) {
            s.Ok(new { op = "mount", real, dir });
            // Only entry 1 is older than 5 days.
            Assert.Equal(1, s.Ok(new { op = "prune", real, maxAgeDays = 5 }).GetProperty("dropped").GetInt32());
            // Entries 2 to 6 hold 10+0+20+0+30 = 60 bytes. Dropping 2, 3 and 4 in age order brings
            // the total to 30, the first value at or under 35, so 3 are dropped and entries 5 and
            // 6 remain.
            var r = s.Ok(new { op = "prune", real, maxBytes = 35 });
            Assert.Equal(3, r.GetProperty("dropped").GetInt32());
            Assert.Equal(30, r.GetProperty("bytes").GetInt64());
            Assert.Equal(new[] { "5", "6" }, Shadow.Ids(s.Ok(new { op = "timeline", real })));
            // A dropped entry also loses its view directory.
            Assert.False(Directory.Exists(Path.Combine(dir, "view", "4")));
        }
    }

    [Fact]
    public void PruneGlobalDropsTheOldestAcrossFolders() {
        string d1, d2;
        var r1 = Shadow.Folder(out d1);
        var r2 = Shadow.Folder(out d2);
        using (var s = new Shadow()) {
            s.Ok(new { op = "mount", real = r1, dir = d1 });
            s.Ok(new { op = "mount", real = r2, dir = d2 });
            // Entries alternate between folders: r1#1 and r2#1 add 40-byte files, then r1#2 and
            // r2#2 replace them, each keeping 40 old bytes, 80 in all.
            Shadow.Put(r1, "a", new string('a', 40));
            s.Ok(new { op = "end", real = r1, tool = "t" });
            Shadow.Put(r2, "b", new string('b', 40));
            s.Ok(new { op = "end", real = r2, tool = "t" });
            Shadow.Put(r1, "a", "A");
            s.Ok(new { op = "end", real = r1, tool = "t" });
            Shadow.Put(r2, "b", "B");
            s.Ok(new { op = "end", real = r2, tool = "t" });
            // Oldest first across both folders: r1#1 and r2#1 free nothing and r1#2 frees 40,
            // leaving 40, under 50. So 3 are dropped and only r2's entry 2 is left.
            var g = s.Ok(new { op = "prune_global", maxBytes = 50 });
            Assert.Equal(3, g.GetProperty("dropped").GetInt32());
            Assert.Equal(40, g.GetProperty("bytes").GetInt64());
            Assert.Equal(2, g.GetProperty("folders").GetInt32());
            Assert.Empty(Shadow.Ids(s.Ok(new { op = "timeline", real = r1 })));
            Assert.Equal(new[] { "2" }, Shadow.Ids(s.Ok(new { op = "timeline", real = r2 })));
            Assert.False(Directory.Exists(Path.Combine(d1, "store", "2")));
        }
    }

    [Fact]
    public void StatusAndList() {
        string dir;
        // a holds 5 bytes and sub/b holds 1 byte.
        var real = Shadow.Folder(out dir, "a", "12345", Path.Combine("sub", "b"), "1");
        using (var s = new Shadow()) {
            s.Ok(new { op = "mount", real, dir });
            Shadow.Put(real, "a", "1");
            s.Ok(new { op = "end", real, tool = "t" });
            s.Ok(new { op = "begin", real });
            // The begin just before makes busy true.
            var st = s.Ok(new { op = "status", real });
            Assert.True(st.GetProperty("busy").GetBoolean());
            Assert.Equal(1, st.GetProperty("entries").GetInt32());
            // The single entry keeps a's old 5 bytes, which is the whole bytes total.
            Assert.Equal(5, st.GetProperty("bytes").GetInt64());
            var l = s.Ok(new { op = "list", dir = real });
            Assert.False(l.GetProperty("more").GetBoolean());
            // Each listed entry is an array of name, kind and size, and a directory shows size 0.
            // Rows are sorted so the returned order does not matter.
            var rows = l.GetProperty("entries").EnumerateArray().Select(e => e[0].GetString() + " " + e[1].GetString() + " " + e[2].GetInt64()).OrderBy(x => x);
            Assert.Equal(new[] { "a f 1", "sub d 0" }, rows);
            // With max 1 the two children no longer fit, so more is true.
            Assert.True(s.Ok(new { op = "list", dir = real, max = 1 }).GetProperty("more").GetBoolean());
            s.Error(new { op = "list", dir = Path.Combine(real, "nope") });
        }
    }

    [Fact]
    public void UnmountForgetResetAndShutdown() {
        string d1, d2;
        var r1 = Shadow.Folder(out d1, "a", "1");
        var r2 = Shadow.Folder(out d2, "b", "1");
        using (var s = new Shadow()) {
            s.Ok(new { op = "mount", real = r1, dir = d1 });
            s.Ok(new { op = "mount", real = r2, dir = d2 });
            Shadow.Put(r1, "a", "22");
            s.Ok(new { op = "end", real = r1, tool = "t" });
            // reset drops the mount and its view but keeps the store and timeline.
            s.Ok(new { op = "reset", real = r1 });
            Assert.False(Directory.Exists(Path.Combine(d1, "view")));
            Assert.True(File.Exists(Path.Combine(d1, "store", "1", "a")));
            Assert.StartsWith("not mounted", s.Error(new { op = "status", real = r1 }));
            // Remounting rebuilds view/1 from the store, showing a's old content.
            s.Ok(new { op = "mount", real = r1, dir = d1 });
            Assert.Equal("1", File.ReadAllText(Path.Combine(d1, "view", "1", "a")));
            Assert.Single(Shadow.Ids(s.Ok(new { op = "timeline", real = r1 })));
            s.Ok(new { op = "unmount", real = r1 });
            Assert.StartsWith("not mounted", s.Error(new { op = "timeline", real = r1 }));
            Assert.True(Directory.Exists(d1));
            // forget also deletes the shadow directory, which plain unmount keeps.
            s.Ok(new { op = "unmount", real = r2, forget = true });
            Assert.False(Directory.Exists(d2));
            // shutdown answers true and the process then exits within the given wait.
            Assert.True(s.Ok(new { op = "shutdown" }).GetBoolean());
            Assert.True(s.Exited(10000));
        }
    }
}
