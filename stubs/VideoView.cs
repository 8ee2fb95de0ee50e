// Stand-in do VideoView do LibVLCSharp.WinForms (pacote não servido aqui): o vídeo desenha na janela do próprio controle.
using LibVLCSharp.Shared;

namespace LibVLCSharp.WinForms;

public class VideoView : Control
{
    private MediaPlayer mp;

    public MediaPlayer MediaPlayer { get => mp; set { mp = value; if (IsHandleCreated) Attach(); } }

    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); if (mp != null) Attach(); }

    private void Attach()
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) mp.Hwnd = Handle;
        else mp.XWindow = (uint)Handle;   // Mono/X11: Handle é o id da janela X
    }
}
