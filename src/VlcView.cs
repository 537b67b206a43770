/*
 * Hosts a libvlc player inside a WinForms control by giving it this control's window handle. Open
 * creates and starts a player from the shared Vlc instance, and Close stops and releases it. A 250
 * ms timer runs while a player is loaded, applies the stored mute and volume, and raises Tick.
 * Mute and Volume only store values, so they take effect on the next tick. Hit tests can be passed
 * through to the parent through PassThrough.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Obdara
{
    // Contrôle natif d'affichage VLC (libvlc embarqué via HWND).
    // Un timer interne réimpose mute/volume et signale l'avancement.
    internal sealed class VlcView : Control
    {
        IntPtr _mp;
        readonly Timer _timer = new Timer { Interval = 250 };
        bool _mute;
        int _volume = 100;

        public event Action Tick; // rafraîchit le HUD

        public VlcView()
        {
            BackColor = Color.Black;
            SetStyle(ControlStyles.Selectable, false);
            _timer.Tick += delegate
            {
                if (_mp == IntPtr.Zero) return;
                // Réimpose mute/volume.
                int m = Vlc.libvlc_audio_get_mute(_mp);
                // A negative result means libvlc could not report the value, and then nothing is
                // forced.
                if (m >= 0 && (m != 0) != _mute) Vlc.libvlc_audio_set_mute(_mp, _mute ? 1 : 0);
                int v = Vlc.libvlc_audio_get_volume(_mp);
                if (v >= 0 && v != _volume) Vlc.libvlc_audio_set_volume(_mp, _volume);
                if (Tick != null) Tick();
            };
        }

        public bool Loaded { get { return _mp != IntPtr.Zero; } }

        const int WM_NCHITTEST = 0x0084;
        public Func<Point, bool> PassThrough;

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_NCHITTEST && PassThrough != null)
            {
                // The two low words of LParam are signed screen coordinates. The short casts keep
                // negative values on monitors left of or above the primary one.
                Point pt = new Point((short)(m.LParam.ToInt64() & 0xFFFF),
                                     (short)((m.LParam.ToInt64() >> 16) & 0xFFFF));
                if (PassThrough(pt))
                {
                    m.Result = (IntPtr)(-1); // HTTRANSPARENT : l'événement remonte au parent
                    return;
                }
            }
            base.WndProc(ref m);
        }

        public bool Open(string path, bool mute)
        {
            // Any previous player is released first, so only one player is ever held.
            Close();
            _mute = mute;
            _mp = Vlc.NewPlayer(path);
            if (_mp == IntPtr.Zero) return false;
            // Keyboard and mouse input are turned off in libvlc, so the control's window keeps
            // receiving them.
            Vlc.libvlc_video_set_key_input(_mp, 0);
            Vlc.libvlc_video_set_mouse_input(_mp, 0);
            Vlc.libvlc_media_player_set_hwnd(_mp, Handle);
            Vlc.libvlc_media_player_play(_mp);
            _timer.Start();
            return true;
        }

        public void Close()
        {
            _timer.Stop();
            if (_mp == IntPtr.Zero) return;
            IntPtr old = _mp;
            // The field is cleared before stop and release, so getters and the timer stop using
            // the handle at once.
            _mp = IntPtr.Zero;
            Vlc.libvlc_media_player_stop(old);
            Vlc.libvlc_media_player_release(old);
            Invalidate();
        }

        public int State { get { return _mp == IntPtr.Zero ? 0 : Vlc.libvlc_media_player_get_state(_mp); } }
        public bool Playing { get { return State == 3; }} // libVLC_Playing
        public long Time { get { return _mp == IntPtr.Zero ? 0 : Vlc.libvlc_media_player_get_time(_mp); } }
        public long Length { get { return _mp == IntPtr.Zero ? 0 : Vlc.libvlc_media_player_get_length(_mp); } }

        public void TogglePause()
        {
            if (_mp == IntPtr.Zero) return;
            int s = State;
            // An ended or stopped player is restarted from the start. Otherwise the player pauses
            // if it is playing and resumes in any other state.
            if (s == 6 /*Ended*/ || s == 5 /*Stopped*/) { Vlc.libvlc_media_player_stop(_mp); Vlc.libvlc_media_player_play(_mp); return; }
            Vlc.libvlc_media_player_set_pause(_mp, s == 3 ? 1 : 0);
        }

        public void Seek(long deltaMs)
        {
            long len = Length;
            if (_mp == IntPtr.Zero || len <= 0) return;
            // The target is clamped to 0 through length minus 500 ms. Example: length 10000, time
            // 9800 and delta +5000 give 9500, while time 1000 and delta -5000 give 0.
            Vlc.libvlc_media_player_set_time(_mp, Math.Max(0, Math.Min(len - 500, Time + deltaMs)));
        }

        public void SeekTo(float fraction)
        {
            // The fraction is clamped to 0 through 0.999, so seeking never lands exactly on the
            // end.
            if (_mp != IntPtr.Zero) Vlc.libvlc_media_player_set_position(_mp, Math.Max(0, Math.Min(0.999f, fraction)));
        }

        public bool Mute { get { return _mute; } set { _mute = value; } }
        /// <summary>
        /// Values are clamped to 0 through 150. Example: 200 is stored as 150.
        /// </summary>
        public int Volume { get { return _volume; } set { _volume = Math.Max(0, Math.Min(150, value)); } }

        /// <summary>
        /// The player draws into this window, so it is released when the handle goes away.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e) { Close(); base.OnHandleDestroyed(e); }
        protected override void Dispose(bool disposing)
        { if (disposing) { Close(); _timer.Dispose(); } base.Dispose(disposing); }
    }
}
