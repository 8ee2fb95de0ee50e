/*
 * Runs the built player as a mono child process and checks it end to end. Each test writes
 * commands to its standard input, and the constructor collects every output line into a blocking
 * queue. Next takes one line within a timeout and splits it at the first space. Wait discards
 * lines until one of the wanted kind passes a predicate before its deadline. The clip is a
 * generated four-second tone with a subtitle file beside it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Xunit;

namespace AlbeVel.Tests;

/// <summary>Roda o AlbeVel.exe sob mono: comandos na entrada, eventos lidos da saída.</summary>
public sealed class PlayerTests : IDisposable
{
    /// <summary>
    /// Static, so the clip is written once and shared by every test.
    /// </summary>
    private static readonly string Clip = MakeClip();   // 4 s de WAV + .srt ao lado
    private readonly BlockingCollection<string> lines = new();
    private readonly Process app = Process.Start(new ProcessStartInfo("mono", "AlbeVel.exe")
    {
        WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false,
        RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
    });

    public PlayerTests()
    {
        app.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
        // Standard error is drained and dropped so the child never stalls on a full error pipe.
        app.ErrorDataReceived += (_, _) => { };
        app.BeginOutputReadLine(); app.BeginErrorReadLine();
    }

    /// <summary>
    /// Closing standard input ends the player's read loop and closes its window; if it takes longer
    /// than 10 s, the process is killed.
    /// </summary>
    public void Dispose() { app.StandardInput.Close(); if (!app.WaitForExit(10000)) app.Kill(); }

    private static string MakeClip()
    {
        var wav = Path.Combine(Path.GetTempPath(), $"albevel-{Guid.NewGuid():N}.wav");
        // With 8000 samples per second for 4 s, n is 32000 mono 16-bit samples, so the data chunk
        // is 64000 bytes and the RIFF size is 36 + 64000.
        const int rate = 8000, n = rate * 4;
        using (var w = new BinaryWriter(File.Create(wav)))
        {
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // The fmt chunk holds size 16, PCM, one channel, the rate, a byte rate of 16000, a
            // block align of 2 and 16 bits.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(n * 2);
            for (var i = 0; i < n; i++) w.Write((short)(8000 * Math.Sin(i / 10.0)));
        }
        // A single cue spanning the whole clip, with the same base name, gives the one text track
        // that ListsAndPicksTracks expects.
        File.WriteAllText(Path.ChangeExtension(wav, "srt"), "1\n00:00:00,000 --> 00:00:04,000\nola\n");
        // AbsoluteUri escapes spaces, so the path stays a single token when the player splits the
        // command on spaces.
        return new Uri(wav).AbsoluteUri;
    }

    private void Send(string cmd) { app.StandardInput.WriteLine(cmd); app.StandardInput.Flush(); }

    private (string kind, JsonElement json) Next(int ms)
    {
        Assert.True(lines.TryTake(out var line, ms), "sem evento");
        var sp = line.IndexOf(' ');
        return (line.Substring(0, sp), JsonDocument.Parse(line.Substring(sp + 1)).RootElement);
    }

    // próximo evento do tipo dado que satisfaz ok
    private JsonElement Wait(string kind, Func<JsonElement, bool> ok, int ms = 20000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (true)
        {
            // The remaining time is clamped at 0, so once the deadline passes TryTake returns at
            // once and Next fails the test; the loop ends only by returning or by failing.
            var (k, j) = Next(Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds));
            if (k == kind && ok(j)) return j;
        }
    }

    private static Func<JsonElement, bool> Is(string state) => j => j.GetProperty("state").GetString() == state;
    private static long Pos(JsonElement j) => j.GetProperty("position").GetInt64();

    [Fact]
    public void PlaysFromStartTime()
    {
        Send($"play {Clip} 2000");
        Wait("state", Is("buffering"));
        // Requiring a position above 0 skips playing states sent before the position has moved.
        // Starting at 2000 in a 4000 ms clip, the position must fall between 2000 and 4000.
        var s = Wait("state", j => Is("playing")(j) && Pos(j) > 0);
        Assert.InRange(Pos(s), 2000, 4000);
        Assert.Equal(4000, s.GetProperty("duration").GetInt64());
        Assert.False(s.GetProperty("isLive").GetBoolean());
        // A later state with a larger position within 1.5 s shows that states keep arriving
        // without any command.
        Wait("state", j => Pos(j) > Pos(s), 1500);   // estado periódico
    }

    [Fact]
    public void PausesResumesAndSeeks()
    {
        Send($"play {Clip}");
        Wait("state", j => Is("playing")(j) && Pos(j) > 0);
        Send("pause");
        Wait("state", Is("paused"));
        Send("seek 3000");
        // Seeking while paused must still report the new position.
        Wait("state", j => Pos(j) >= 3000, 1500);
        Send("resume");
        Wait("state", Is("playing"));
    }

    [Fact]
    public void ListsAndPicksTracks()
    {
        Send($"play {Clip}");
        Func<JsonElement, JsonElement> text = j => j.GetProperty("text");
        var t = Wait("tracks", j => j.GetProperty("audio").GetArrayLength() == 1 && text(j).GetArrayLength() == 1);
        Assert.True(text(t)[0].GetProperty("selected").GetBoolean());
        Send("track text -1");
        // An index of -1 must leave the subtitle track unselected.
        Wait("tracks", j => !text(j)[0].GetProperty("selected").GetBoolean(), 1000);
    }

    [Fact]
    public void ReportsEnd()
    {
        Send($"play {Clip} 2000");
        Wait("state", Is("ended"));
    }

    [Fact]
    public void IdleBeforePlayAndAfterStop()
    {
        // Pause before any play yields no event, so the next two lines must be the replies to
        // state and tracks.
        Send("pause"); Send("state"); Send("tracks");
        var (k, s) = Next(5000);
        Assert.Equal(("state", "idle", -1L, false), (k, s.GetProperty("state").GetString(), s.GetProperty("duration").GetInt64(), s.GetProperty("isLive").GetBoolean()));
        var (_, t) = Next(5000);
        Assert.Equal(0, t.GetProperty("audio").GetArrayLength() + t.GetProperty("text").GetArrayLength());
        Send($"play {Clip}");
        Wait("state", Is("playing"));
        Send("stop"); Send($"play {Clip}");   // o stop adiado não para o clipe novo
        Wait("state", j => Is("playing")(j) && Pos(j) > 0);
        Send("stop"); Send("state");
        Wait("state", Is("idle"));
        // After the final idle state, no further line may appear within 1.5 s; any line that does
        // appear becomes the failure message.
        Assert.False(lines.TryTake(out var late, 1500), late);
    }

    [Fact]
    public void ReportsMissingFile()
    {
        Send("play /no/such/file.wav");
        // A missing file must produce an error event with code "vlc", followed by an error state.
        Assert.Equal("vlc", Wait("error", _ => true).GetProperty("code").GetString());
        Wait("state", Is("error"));
    }
}
