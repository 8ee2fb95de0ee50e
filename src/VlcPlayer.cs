/*
 * Wraps a LibVLC media player shown in a WinForms video view, and reports its state and tracks as
 * JSON strings through the emit callback under the tags "state", "tracks" or "error". Post moves
 * LibVLC events onto the UI thread and drops any event whose captured session no longer matches,
 * or that arrives while the player is inactive. Play and Stop each bump the session. A 500 ms
 * timer also pushes state while active. Stop runs the LibVLC stop on the thread pool, and a lock
 * on the media player orders it with Play.
 */
using LibVLCSharp.Shared;
using LibVLCSharp.Shared.Structures;
using LibVLCSharp.WinForms;
using System.Text.Json;

namespace AlbeVel;

/// <summary>Lado VLC do player nativo.</summary>
sealed class VlcPlayer : IDisposable
{
    private readonly LibVLC vlc;
    private readonly MediaPlayer mp;
    private readonly System.Windows.Forms.Timer tick = new() { Interval = 500 };
    private readonly Control ui;
    private readonly Action<string, string> emit;
    private int session;           // invalida eventos do clipe anterior
    private string state = "idle";

    public bool Active { get; private set; }
    public event Action ActiveChanged;

    public VlcPlayer(VideoView view, Control ui, Action<string, string> emit)
    {
        this.ui = ui; this.emit = emit;
        Core.Initialize();
        vlc = new LibVLC("--no-video-title-show", "--no-osd", "--no-snapshot-preview", "--no-stats");
        mp = new MediaPlayer(vlc) { EnableHardwareDecoding = true, EnableKeyInput = false, EnableMouseInput = false };
        view.MediaPlayer = mp;

        mp.Opening += (_, _) => Post(() => Set("buffering"));
        // Below 100 the cache is still filling. At 100 the state switches to playing only if the
        // player reports playing, so a buffer that fills while paused leaves the paused state
        // alone.
        mp.Buffering += (_, e) => Post(() => { if (e.Cache < 100) Set("buffering"); else if (mp.IsPlaying) Set("playing"); });
        mp.Playing += (_, _) => Post(() => Set("playing"));
        mp.Paused += (_, _) => Post(() => Set("paused"));
        mp.EndReached += (_, _) => Post(() => Set("ended"));
        mp.EncounteredError += (_, _) => Post(() => { Set("error"); emit("error", JsonSerializer.Serialize(new { code = "vlc", message = "falha ao abrir", engine = "vlc" })); });
        mp.ESAdded += (_, _) => Post(SendTracks);
        mp.ESSelected += (_, _) => Post(SendTracks);

        tick.Tick += (_, _) => { if (Active) SendState(); };
        tick.Start();
    }

    private void Post(Action a)                          // volta pro thread de UI, descartando sessões antigas
    {
        var my = session;
        // The session is captured before queuing and compared when the callback runs, so an event
        // queued before a Play or Stop is dropped even if it runs afterwards.
        try { ui.BeginInvoke(() => { if (my == session && Active) a(); }); }
        catch { /* handle destruído */ }
    }

    private void Set(string s) { state = s; SendState(); }

    public string StateJson()
    {
        // While inactive this always reports idle with duration -1, whatever the state field
        // holds.
        if (!Active) return JsonSerializer.Serialize(new { state = "idle", position = 0, duration = -1, isLive = false, engine = "vlc" });
        var len = mp.Length;
        return JsonSerializer.Serialize(new
        {
            state,
            position = Math.Max(0, mp.Time),
            duration = len > 0 ? len : -1L,
            isLive = len <= 0,        // live ilimitado
            engine = "vlc",
        });
    }

    public string TracksJson()
    {
        if (!Active) return JsonSerializer.Serialize(new { audio = Array.Empty<object>(), text = Array.Empty<object>() });
        return JsonSerializer.Serialize(new
        {
            audio = ToTrackList(mp.AudioTrackDescription, mp.AudioTrack),
            text = ToTrackList(mp.SpuDescription, mp.Spu),
        });
    }

    private void SendState() => emit("state", StateJson());
    private void SendTracks() => emit("tracks", TracksJson());

    public void Play(string url, long startMs)
    {
        var uri = new Uri(url);   // url inválida falha antes de marcar ativo
        // Bump before touching the player so events still queued from the previous clip are discarded.
        session++;
        SetActive(true);
        state = "buffering";
        using var media = new Media(vlc, uri);
        media.AddOption(":network-caching=2000");
        media.AddOption(":http-reconnect");
        // start-time takes seconds: startMs 12345 becomes "12.345" and 1500 becomes "1.5". Replace
        // turns a culture comma decimal into a dot.
        if (startMs > 0) media.AddOption($":start-time={startMs / 1000.0:0.###}".Replace(',', '.'));
        // This shares the lock with Stop's background work, so Play waits for an in-flight stop
        // instead of running alongside it.
        lock (mp) mp.Play(media);
        SendState();
    }

    public void Pause() { if (Active && mp.CanPause) mp.SetPause(true); }
    public void Resume() { if (Active) mp.SetPause(false); }
    /// <summary>
    /// On a stream that is not seekable the position is left unchanged, but a state update is still
    /// sent.
    /// </summary>
    public void Seek(long ms) { if (!Active) return; if (mp.IsSeekable) mp.Time = Math.Max(0, ms); SendState(); }
    /// <summary>
    /// Any kind other than "audio" selects a subtitle track. The index is the track id that
    /// TracksJson reports.
    /// </summary>
    public void SelectTrack(string kind, int index) { if (!Active) return; if (kind == "audio") mp.SetAudioTrack(index); else mp.SetSpu(index); SendTracks(); }

    public void Stop()
    {
        session++;
        SetActive(false);
        state = "idle";
        // Stops on the thread pool so Stop never waits on LibVLC. The session was already bumped, so
        // late events from this clip are ignored; a later Play skips this stop or waits for it.
        var my = session;
        ThreadPool.QueueUserWorkItem(_ => { lock (mp) if (my == session) try { mp.Stop(); } catch { } });
    }

    private void SetActive(bool on)
    {
        // ActiveChanged fires only on a real transition.
        if (Active == on) return;
        Active = on; ActiveChanged?.Invoke();
    }

    public void Dispose()
    {
        tick.Dispose();
        // Unlike Stop, this stops synchronously on the caller's thread before disposing.
        try { mp.Stop(); } catch { }
        mp.Dispose(); vlc.Dispose();
    }

    /// <summary>
    /// A null array gives an empty list. Entries with a negative id are dropped, and a null name is
    /// labelled "Faixa {id}".
    /// </summary>
    internal static object[] ToTrackList(TrackDescription[] arr, int selected) =>
        (arr ?? Array.Empty<TrackDescription>())
            .Where(t => t.Id >= 0).Select(t => (object)new { index = t.Id, label = t.Name ?? $"Faixa {t.Id}", language = "", selected = t.Id == selected }).ToArray();
}
