/*
 * Hosts a video view in a WinForms window and drives a VlcPlayer from text commands read from
 * standard input, writing each event to standard output as a "kind json" line. A background thread
 * reads the input and queues every command onto the UI thread with BeginInvoke, so the player and
 * the form are only touched from that thread. End of input closes the form, which disposes the
 * player.
 */
using LibVLCSharp.WinForms;

namespace AlbeVel;

/// <summary>Janela com o player; comandos pela entrada padrão, eventos na saída.</summary>
static class Program
{
    [STAThread]
    static void Main()
    {
        var form = new Form { Text = "AlbeVel" };
        var view = new VideoView { Dock = DockStyle.Fill, Visible = false };
        form.Controls.Add(view);
        var player = new VlcPlayer(view, form, Emit);
        // The view stays hidden until the player reports it is active.
        player.ActiveChanged += () => view.Visible = player.Active;
        form.FormClosed += (_, _) => player.Dispose();
        form.Load += (_, _) => new Thread(() =>
        {
            string line;
            // The line is copied into cmd on each pass because the lambda would otherwise capture
            // the shared variable, which changes before the queued call runs.
            while ((line = Console.ReadLine()) != null) { var cmd = line; form.BeginInvoke(() => Run(player, cmd)); }
            form.BeginInvoke(form.Close);   // fim da entrada fecha a janela
        }) { IsBackground = true }.Start();
        Application.Run(form);
    }

    private static void Emit(string kind, string json) => Console.WriteLine($"{kind} {json}");

    private static void Run(VlcPlayer p, string line)
    {
        // A blank line gives an empty array, so FirstOrDefault is null and no case matches;
        // unknown words are likewise ignored.
        var a = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        switch (a.FirstOrDefault())
        {
            // The third token is an optional start time, so "play uri 2000" starts at 2000 and
            // "play uri" starts at 0.
            case "play": p.Play(a[1], a.Length > 2 ? long.Parse(a[2]) : 0); break;
            case "pause": p.Pause(); break;
            case "resume": p.Resume(); break;
            case "seek": p.Seek(long.Parse(a[1])); break;
            case "track": p.SelectTrack(a[1], int.Parse(a[2])); break;
            case "stop": p.Stop(); break;
            case "state": Emit("state", p.StateJson()); break;
            case "tracks": Emit("tracks", p.TracksJson()); break;
        }
    }
}
