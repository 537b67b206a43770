/*
 * Binds libvlc from a local VLC install and exposes its entry points, plus extension tests for
 * media files and a time formatter. Available must return true before NewPlayer runs, because it
 * loads the DLL and creates the one shared instance that NewPlayer passes to libvlc. The player
 * functions are internal so that a control hosting a player can call them with the handle
 * NewPlayer returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Obdara
{
    // Intégration optionnelle de VLC : détection de libvlc.dll via le
    // registre Windows, puis P/Invoke direct (aucune assembly .dll
    // supplémentaire n'est nécessaire). On référence l'installation VLC
    // de l'utilisateur.
    internal static class Vlc
    {
        static bool? _available;
        static IntPtr _instance;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);

        const uint LOAD_WITH_ALTERED_SEARCH_PATH = 0x8;
        /// <summary>
        /// Every DllImport names the DLL without a path. Windows binds these to the module that
        /// Available has already loaded under that name.
        /// </summary>
        const string L = "libvlc.dll";

        [DllImport(L, CallingConvention=CallingConvention.Cdecl)]
        static extern IntPtr libvlc_new(int argc, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] argv);
        [DllImport(L, CallingConvention=CallingConvention.Cdecl)]
        static extern IntPtr libvlc_media_new_path(IntPtr inst, byte[] path);
        [DllImport(L, CallingConvention=CallingConvention.Cdecl)]
        static extern void libvlc_media_release(IntPtr media);
        [DllImport(L, CallingConvention=CallingConvention.Cdecl)]
        internal static extern IntPtr libvlc_media_player_new_from_media(IntPtr media);
        [DllImport(L, CallingConvention=CallingConvention.Cdecl)]
        internal static extern void libvlc_media_player_release(IntPtr mp);
        [DllImport(L, CallingConvention=CallingConvention.Cdecl)]
        internal static extern void libvlc_media_player_set_hwnd(IntPtr mp, IntPtr hwnd);
        [DllImport(L, CallingConvention=CallingConvention.Cdecl)]
        internal static extern int libvlc_media_player_play(IntPtr mp);
        [DllImport(L, CallingConvention=CallingConvention.Cdecl)]
        internal static extern void libvlc_media_player_set_pause(IntPtr mp, int pause);
        [DllImport(L, CallingConvention=CallingConvention.Cdecl)]
        internal static extern void libvlc_media_player_stop(IntPtr mp);
        [DllImport(L, CallingConvention=CallingConvention.Cdecl)]
        internal static extern long libvlc_media_player_get_length(IntPtr mp);
        [DllImport(L, CallingConvention=CallingConvention.Cdecl)]
        internal static extern long libvlc_media_player_get_time(IntPtr mp);
        [DllImport(L, CallingConvention=CallingConvention.Cdecl)]
        internal static extern void libvlc_media_player_set_time(IntPtr mp, long ms);
        [DllImport(L, CallingConvention=CallingConvention.Cdecl)]
        internal static extern void libvlc_media_player_set_position(IntPtr mp, float pos);
        [DllImport(L, CallingConvention=CallingConvention.Cdecl)]
        internal static extern int libvlc_media_player_get_state(IntPtr mp);
        [DllImport(L, CallingConvention=CallingConvention.Cdecl)]
        internal static extern void libvlc_video_set_key_input(IntPtr mp, uint on);
        [DllImport(L, CallingConvention=CallingConvention.Cdecl)]
        internal static extern void libvlc_video_set_mouse_input(IntPtr mp, uint on);
        [DllImport(L, CallingConvention=CallingConvention.Cdecl)]
        internal static extern int libvlc_audio_get_volume(IntPtr mp);
        [DllImport(L, CallingConvention=CallingConvention.Cdecl)]
        internal static extern int libvlc_audio_set_volume(IntPtr mp, int volume);
        [DllImport(L, CallingConvention=CallingConvention.Cdecl)]
        internal static extern int libvlc_audio_get_mute(IntPtr mp);
        [DllImport(L, CallingConvention=CallingConvention.Cdecl)]
        internal static extern void libvlc_audio_set_mute(IntPtr mp, int mute);

        static readonly HashSet<string> VideoExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { ".mp4", ".m4v", ".mkv", ".webm", ".avi", ".mov", ".wmv", ".mpg", ".mpeg",
              ".ts", ".m2ts", ".mts", ".flv", ".3gp", ".ogv", ".vob" };
        static readonly HashSet<string> AudioExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { ".mp3", ".flac", ".ogg", ".opus", ".m4a", ".wav", ".aac", ".wma", ".ape",
              ".alac", ".aiff" };

        /// <summary>
        /// Path.GetExtension keeps the leading dot, which matches the set entries. Only the last
        /// extension counts.
        /// </summary>
        public static bool IsVideo(string name) { return VideoExt.Contains(Path.GetExtension(name)); }
        public static bool IsAudio(string name) { return AudioExt.Contains(Path.GetExtension(name)); }
        public static bool IsMedia(string name) { return IsVideo(name) || IsAudio(name); }

        // Détection de VLC : registre, sinon dossier Program Files.
        public static bool Available
        {
            get
            {
                // The result is cached after the first call. Setting false before the attempt
                // means that any early return or exception stays false, and nothing is retried.
                if (_available != null) return _available.Value;
                _available = false;
                try
                {
                    string dir = null;
                    // When the registry key or value is missing, the null-conditional leaves dir
                    // null, and the default Program Files path is used instead.
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\VideoLAN\VLC"))
                        dir = k?.GetValue("InstallDir") as string;
                    if (string.IsNullOrEmpty(dir))
                        dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                           "VideoLAN", "VLC");
                    string path = Path.Combine(dir, L);
                    if (!File.Exists(path)) return false;
                    // This flag makes Windows look for the DLL's own dependencies in its folder
                    // rather than in the application's folder.
                    IntPtr h = LoadLibraryEx(path, IntPtr.Zero, LOAD_WITH_ALTERED_SEARCH_PATH);
                    if (h == IntPtr.Zero) return false;
                    string[] args = { "--no-video-title-show", "--no-osd",
                                      "--no-snapshot-preview", "--no-stats",
                                      "--quiet" };
                    // Only a non-null instance marks VLC as available.
                    _instance = libvlc_new(args.Length, args);
                    _available = _instance != IntPtr.Zero;
                }
                catch { _available = false; }
                return _available.Value;
            }
        }

        internal static IntPtr Instance { get { return _instance; } }

        /// <summary>
        /// libvlc_media_new_path takes a NUL-terminated char pointer, so the path is passed as
        /// UTF-8 bytes with a trailing zero.
        /// </summary>
        static byte[] Utf8z(string s) { return System.Text.Encoding.UTF8.GetBytes(s + "\0"); }

        internal static IntPtr NewPlayer(string path)
        {
            // A null media returns zero. A null player is returned as is, so callers must check
            // the result.
            IntPtr media = libvlc_media_new_path(_instance, Utf8z(path));
            if (media == IntPtr.Zero) return IntPtr.Zero;
            IntPtr mp = libvlc_media_player_new_from_media(media);
            // The new player keeps its own reference to the media, so this handle can be released
            // right away.
            libvlc_media_release(media);
            return mp;
        }

        public static string Time(long ms)
        {
            if (ms < 0) ms = 0;
            TimeSpan t = TimeSpan.FromMilliseconds(ms);
            // Negative values are shown as "0:00". Examples: 65000 ms gives "1:05", and 3725000 ms
            // gives "1:02:05".
            return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
        }
    }
}
