/*
 * Drives the built program end to end through Shadow, sending JSON requests and checking both the
 * replies and the files left on disk. The tests cover ping and error replies, what an end records
 * and where the old files appear, how only and others narrow a recording when the folder is
 * reached through a link, and how a command killed between begin and end is recovered at the next
 * mount. Each test makes its own folder pair with Shadow.Folder, so the tests share no files.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class HistoryTests {
    [Fact]
    public void PingBadLinesAndUnknownOps() {
        using (var s = new Shadow()) {
            Assert.Equal("pong", s.Ok(new { op = "ping" }).GetString());
            // A line that is not JSON still gets an error reply, and its id is null, which is why
            // Next is asked for the null id.
            s.Line("{not json");
            Assert.StartsWith("bad request:", s.Next(null).Value.GetProperty("error").GetString());
            Assert.Equal("unknown op nope", s.Error(new { op = "nope" }));
            // Without the test variable, test_freeze is refused like any other unknown op.
            Assert.Equal("unknown op test_freeze", s.Error(new { op = "test_freeze" }));
        }
        // In test mode test_freeze blocks the reader: nothing after it is answered.
        using (var s = new Shadow("ZENRAVIO_SHADOW_TEST=1")) {
            s.Line("{\"id\":1,\"op\":\"test_freeze\"}");
            // The ping gets no reply within 1500 ms, so Call gives null.
            Assert.Null(s.Call(new { op = "ping" }, 1500));
        }
    }

    [Fact]
    public void EndRecordsWhatChangedAndTheViewHoldsOldFiles() {
        string dir;
        var real = Shadow.Folder(out dir, "a.txt", "one", Path.Combine("sub", "b.txt"), "two", "c.txt", "three");
        using (var s = new Shadow()) {
            // Mounted with a trailing separator: later requests name the same folder without it.
            var view = s.Ok(new { op = "mount", real = real + Path.DirectorySeparatorChar, dir }).GetProperty("view").GetString();
            Assert.Equal(Path.Combine(dir, "view"), view);
            Assert.True(s.Ok(new { op = "begin", real }).GetBoolean());
            Assert.True(File.Exists(Path.Combine(dir, "running")));
            Shadow.Put(real, "a.txt", "ONE!");
            File.Delete(Path.Combine(real, "c.txt"));
            Shadow.Put(real, Path.Combine("sub", "d.txt"), "new");
            var e = s.Ok(new { op = "end", real, tool = "edit", label = "fix", turn = "t1" });
            // The entry lists changes in sorted path order, even though End moves the deletion
            // into store/ before the other changes.
            Assert.Equal("a.txt:modified c.txt:deleted " + Path.Combine("sub", "d.txt") + ":added", Shadow.Changes(e));
            Assert.Equal("1", e.GetProperty("id").GetString());
            // The 8 bytes are the before-versions moved into store/1: "one" (3) from a.txt and
            // "three" (5) from c.txt. The added sub/d.txt has no old file.
            Assert.Equal(8, e.GetProperty("bytes").GetInt64());
            Assert.False(File.Exists(Path.Combine(dir, "running")));
            // view/1 shows the before-version: the old text of the modified file, and the deleted
            // file as it was.
            Assert.Equal("one", File.ReadAllText(Path.Combine(view, "1", "a.txt")));
            Assert.Equal("three", File.ReadAllText(Path.Combine(view, "1", "c.txt")));
            // Nothing changed since: no entry. The next one numbers on, and limit keeps the last.
            Assert.Equal(System.Text.Json.JsonValueKind.Null, s.Ok(new { op = "end", real, tool = "edit" }).ValueKind);
            Shadow.Put(real, "a.txt", "1");
            // A new id is the highest existing id plus one.
            Assert.Equal("2", s.Ok(new { op = "end", real, tool = "edit" }).GetProperty("id").GetString());
            var tl = s.Ok(new { op = "timeline", real, limit = 1 });
            Assert.Equal(new[] { "2" }, Shadow.Ids(tl));
            // Without a limit, every entry comes back oldest first, so entry 1 with its label
            // leads.
            Assert.Equal("fix", s.Ok(new { op = "timeline", real }).EnumerateArray().First().GetProperty("label").GetString());
            // A folder that became a file.
            Directory.Delete(Path.Combine(real, "sub"), true);
            Shadow.Put(real, "sub", "f");
            // "sub" sorts before its old files. End takes the deletions first, which moves the
            // files out of base/sub. The added file then replaces the emptied folder.
            Assert.Equal("sub:added " + Path.Combine("sub", "b.txt") + ":deleted " + Path.Combine("sub", "d.txt") + ":deleted", Shadow.Changes(s.Ok(new { op = "end", real, tool = "edit" })));
        }
    }

    [Fact]
    public void OnlyAndOthersLimitWhatIsRecorded() {
        string dir;
        var real = Shadow.Folder(out dir, "a", "1", "b", "1", Path.Combine("sub", "c"), "1", "d", "1");
        // Mounted through a link: `only` may name files under the folder's final path.
        var link = real + "-link";
        File.CreateSymbolicLink(link, real);
        using (var s = new Shadow()) {
            s.Ok(new { op = "mount", real = link, dir });
            foreach (var f in new[] { "a", "b", Path.Combine("sub", "c"), "d" }) Shadow.Put(real, f, "22");
            // The path for a is absolute under the link's target, and Rel matches it against the
            // final path. sub is relative and covers everything below it. b goes into base/
            // without an entry, and d is named by neither.
            var e = s.Ok(new { op = "end", real = link, tool = "t", only = new[] { Path.Combine(real, "a"), "sub" }, others = new[] { "b" } });
            Assert.Equal("a:modified " + Path.Combine("sub", "c") + ":modified", Shadow.Changes(e));
            // An empty only list diffs no paths, so no entry is made.
            Assert.Equal(System.Text.Json.JsonValueKind.Null, s.Ok(new { op = "end", real = link, tool = "t", only = new string[0] }).ValueKind);
            // b went into base/ through others; d is still pending.
            Assert.Equal("d:modified", Shadow.Changes(s.Ok(new { op = "end", real = link, tool = "t" })));
            // The same through a link to a folder whose final path is longer than 2048 characters.
            var deep = Path.Combine(real, string.Join("" + Path.DirectorySeparatorChar, Enumerable.Repeat(new string('d', 200), 11)));
            Shadow.Put(deep, "e", "1");
            File.CreateSymbolicLink(link + "2", deep);
            s.Ok(new { op = "mount", real = link + "2", dir = dir + "2" });
            Shadow.Put(deep, "e", "22");
            Assert.Equal("e:modified", Shadow.Changes(s.Ok(new { op = "end", real = link + "2", tool = "t", only = new[] { Path.Combine(deep, "e") } })));
        }
    }

    [Fact]
    public void AKilledCommandIsRecoveredAtTheNextMount() {
        string dir;
        var real = Shadow.Folder(out dir, "a", "1");
        using (var s = new Shadow()) {
            s.Ok(new { op = "mount", real, dir });
            s.Ok(new { op = "begin", real });
            Shadow.Put(real, "a", "2");
            Shadow.Put(real, "b", "2");
            // Killed after begin, so the running marker stays in dir.
            s.Kill();
        }
        using (var s = new Shadow()) {
            // Recover sees the marker and ends with tool "recover" over the whole folder.
            var r = s.Ok(new { op = "mount", real, dir }).GetProperty("recovered");
            Assert.Equal("recover", r.GetProperty("tool").GetString());
            Assert.Equal("a:modified b:added", Shadow.Changes(r));
            Assert.False(File.Exists(Path.Combine(dir, "running")));
            // A clean shutdown leaves no running marker behind.
            s.Ok(new { op = "shutdown" });
        }
        // Without `running`, only legacy recovers what changed while no one watched.
        Shadow.Put(real, "a", "33");
        using (var s = new Shadow()) {
            Assert.False(s.Ok(new { op = "mount", real, dir }).TryGetProperty("recovered", out _));
            s.Ok(new { op = "unmount", real });
            // With legacy set and base/ already present, Recover records the change even without
            // the marker.
            Assert.Equal("a:modified", Shadow.Changes(s.Ok(new { op = "mount", real, dir, legacy = true }).GetProperty("recovered")));
        }
    }
}
