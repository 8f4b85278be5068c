/*
 * Starts Shadow with test environment settings that fake view registration failures, in-place mode
 * and a file that never finishes reading. It checks how mount, end, restore and prune respond and
 * what they leave in the view, the store and the log. Shadow's constructor arguments are these
 * settings, Logs holds its output lines, and Changes turns an end result into the path:kind text
 * checked.
 */
using System.IO;
using System.Linq;
using Xunit;

public class ViewTests {
    [Fact]
    public void RegistrationRetriesAndGivesUpAfterFiveTries() {
        string dir;
        var real = Shadow.Folder(out dir, "a", "1");
        // Two faked failures then a success: mount reports 2 retries and the trace log shows 3
        // register tries.
        using (var s = new Shadow("ZENRAVIO_SHADOW_TEST=1", "ZENRAVIO_SHADOW_TEST_REGISTER_FAIL=2", "ZENRAVIO_SHADOW_TEST_TRACE=1")) {
            Assert.Equal(2, s.Ok(new { op = "mount", real, dir }).GetProperty("registerRetries").GetInt32());
            Assert.Equal(3, s.Logs.Count(l => l.Contains("register") && l.Contains("try")));
        }
        // Five failures exhaust the tries, so mount fails with the view path and error code and
        // the folder stays unmounted.
        using (var s = new Shadow("ZENRAVIO_SHADOW_TEST=1", "ZENRAVIO_SHADOW_TEST_REGISTER_FAIL=5")) {
            Assert.Equal("registering " + Path.Combine(dir, "view") + " failed: 0x80004005", s.Error(new { op = "mount", real, dir }));
            Assert.StartsWith("not mounted", s.Error(new { op = "begin", real }));
        }
    }

    [Fact]
    public void InPlaceShowsOldFilesInStore() {
        string dir;
        var real = Shadow.Folder(out dir, "a", "old");
        using (var s = new Shadow("ZENRAVIO_SHADOW_TEST=1", "ZENRAVIO_SHADOW_TEST_INPLACE=1")) {
            // In-place mode reports the store as the view and creates no view directory; old
            // copies are read straight from store/1.
            var m = s.Ok(new { op = "mount", real, dir });
            Assert.True(m.GetProperty("inPlace").GetBoolean());
            Assert.Equal(Path.Combine(dir, "store"), m.GetProperty("view").GetString());
            Shadow.Put(real, "a", "new");
            s.Ok(new { op = "end", real, tool = "t" });
            Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "store", "1", "a")));
            Assert.False(Directory.Exists(Path.Combine(dir, "view")));
        }
    }

    [Fact]
    public void BigViewFilesAreDehydrated() {
        string dir;
        var real = Shadow.Folder(out dir, "big", new string('b', 100), "small", "s");
        using (var s = new Shadow()) {
            // With dehydrateOver 10, view copies over 10 bytes keep their length but read as
            // zeros, while small stays whole.
            s.Ok(new { op = "mount", real, dir, dehydrateOver = 10 });
            Shadow.Put(real, "big", "B");
            Shadow.Put(real, "small", "S");
            s.Ok(new { op = "end", real, tool = "t" });
            var big = File.ReadAllBytes(Path.Combine(dir, "view", "1", "big"));
            Assert.Equal(100, big.Length);
            Assert.All(big, b => Assert.Equal(0, b));
            Assert.Equal("s", File.ReadAllText(Path.Combine(dir, "view", "1", "small")));
            // The store keeps the data: restore still brings it back.
            s.Ok(new { op = "restore", real, entry = "1", path = "big" });
            Assert.Equal(new string('b', 100), File.ReadAllText(Path.Combine(real, "big")));
            // prune with dehydrate reports 2 files, after which small's view copy reads as zeros
            // too.
            Assert.Equal(2, s.Ok(new { op = "prune", real, dehydrate = true }).GetProperty("dehydrated").GetInt32());
            Assert.Equal(0, File.ReadAllBytes(Path.Combine(dir, "view", "1", "small"))[0]);
        }
    }

    [Fact]
    public void AFileThatNeverReadsIsLeftOut() {
        string dir;
        var real = Shadow.Folder(out dir, "a", "1");
        // stuck never finishes reading and the per-file timeout is 300 ms, so end records only a
        // and logs the timeout.
        using (var s = new Shadow("ZENRAVIO_SHADOW_TEST=1", "ZENRAVIO_SHADOW_TEST_HANG=stuck", "ZENRAVIO_SHADOW_FILE_TIMEOUT_MS=300")) {
            s.Ok(new { op = "mount", real, dir });
            Shadow.Put(real, "a", "2");
            Shadow.Put(real, "stuck", "x");
            Assert.Equal("a:modified", Shadow.Changes(s.Ok(new { op = "end", real, tool = "t" })));
            Assert.Contains("timed out reading " + Path.Combine(real, "stuck"), s.Logs);
        }
    }
}
