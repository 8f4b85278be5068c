/*
 * Runs the program as a child process under mono and talks to it one line at a time. Call stamps
 * each request with a rising id, and Next reads output until the reply with that id arrives,
 * putting event lines into Logs and skipping other replies. Ok and Error unwrap a reply after
 * asserting its ok flag. Folder and Put build the files a test works on. Each Shadow owns one
 * process, which Dispose kills if it is still running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

// The program as the host runs it: mono out/zenravio-shadow.exe, one JSON request a line on
// stdin, replies and log lines on stdout.
sealed class Shadow : IDisposable {
    static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../out/zenravio-shadow.exe"));
    readonly Process p;
    readonly BlockingCollection<string> lines = new BlockingCollection<string>();
    public readonly ConcurrentQueue<string> Logs = new ConcurrentQueue<string>();
    int n;

    public Shadow(params string[] env) {
        var si = new ProcessStartInfo("mono", "\"" + Exe + "\"") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        // Each entry is NAME=value, split at the first '=', so a value may itself hold '='. For
        // example, "ZENRAVIO_SHADOW_TEST=1" sets that variable to "1".
        foreach (var e in env) si.Environment[e.Split('=')[0]] = e.Substring(e.IndexOf('=') + 1);
        p = Process.Start(si);
        // A null line means stdout closed. CompleteAdding then lets TryTake return false at once,
        // so Next gives null instead of waiting out its timeout.
        p.OutputDataReceived += (s, a) => { if (a.Data == null) lines.CompleteAdding(); else lines.Add(a.Data); };
        p.BeginOutputReadLine();
    }

    public void Line(string s) { p.StandardInput.WriteLine(s); p.StandardInput.Flush(); }

    // Sends req with the next id and waits for the reply to that id; null when none comes in ms.
    public JsonElement? Call(object req, int ms = 30000) {
        var o = JsonSerializer.SerializeToNode(req).AsObject();
        // Ids start at 1 and rise across every call on this process.
        o["id"] = ++n;
        Line(o.ToJsonString());
        return Next(n, ms);
    }

    public JsonElement? Next(int? id, int ms = 30000) {
        var sw = Stopwatch.StartNew();
        string l;
        // The wait shrinks as lines arrive, so the whole call stays within ms. Max keeps it from
        // going negative, and 0 means do not block.
        while (lines.TryTake(out l, Math.Max(0, ms - (int)sw.ElapsedMilliseconds))) {
            var r = JsonDocument.Parse(l).RootElement;
            if (r.TryGetProperty("ev", out _)) Logs.Enqueue(r.GetProperty("msg").GetString());
            else if (id == null ? r.GetProperty("id").ValueKind == JsonValueKind.Null : r.GetProperty("id").ValueKind == JsonValueKind.Number && r.GetProperty("id").GetInt32() == id) return r;
        }
        return null;
    }

    public JsonElement Ok(object req) {
        // Value throws when no reply came within the default 30 seconds.
        var r = Call(req).Value;
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        return r.GetProperty("value");
    }

    public string Error(object req) {
        var r = Call(req).Value;
        Assert.False(r.GetProperty("ok").GetBoolean(), r.ToString());
        return r.GetProperty("error").GetString();
    }

    public void Kill() { p.Kill(); p.WaitForExit(); }
    public bool Exited(int ms) { return p.WaitForExit(ms); }
    public void Dispose() { if (!p.HasExited) Kill(); }

    // A fresh folder with files (path -> contents) under real/, and dir/ beside it for the store.
    public static string Folder(out string dir, params string[] files) {
        // Each call gets a unique root under the temp folder, with real/ and dir/ side by side.
        // Only real/ is created here.
        var root = Path.Combine(Path.GetTempPath(), "zs-" + Guid.NewGuid().ToString("N"));
        dir = Path.Combine(root, "dir");
        var real = Path.Combine(root, "real");
        Directory.CreateDirectory(real);
        // files alternates path and contents, so "a.txt", "one" writes one file.
        for (int i = 0; i < files.Length; i += 2) Put(real, files[i], files[i + 1]);
        return real;
    }

    public static void Put(string real, string rel, string text) {
        var f = Path.Combine(real, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(f));
        File.WriteAllText(f, text);
    }

    // "path:change" for each file of an entry, in its order.
    public static string Changes(JsonElement e) {
        return string.Join(" ", e.GetProperty("files").EnumerateArray().Select(f => f.GetProperty("path").GetString() + ":" + f.GetProperty("change").GetString()));
    }

    public static List<string> Ids(JsonElement timeline) {
        return timeline.EnumerateArray().Select(e => e.GetProperty("id").GetString()).ToList();
    }
}
