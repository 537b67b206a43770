/*
 * Loads thumbnails through the Windows shell on one background STA thread. Request pushes a
 * closure onto a stack-backed blocking collection, so the newest request runs first. When a
 * closure runs, it checks wanted() and then passes done either a Bitmap or null. Load asks the
 * shell item for an HBITMAP, and ToBitmap copies its pixels into a managed premultiplied-ARGB
 * Bitmap before the handle is deleted. Because done is called on this worker thread, callers must
 * marshal any UI work themselves.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Obdara
{
    // Vignettes Windows : le shell lit le cache miniatures (et les disques
    // S3), hors du fil de l'interface
    internal static class Thumbnails
    {
        private static readonly BlockingCollection<Action> _work =
            new BlockingCollection<Action>(new ConcurrentStack<Action>());

        static Thumbnails()
        {
            var worker = new System.Threading.Thread(delegate ()
            {
                // Depiler le dernier arrivé : la vignette d'un dossier visité
                // passe avant celles d'où l'on vient
                foreach (Action work in _work.GetConsumingEnumerable())
                {
                    // Exceptions from a job, including any thrown by done, are swallowed so that
                    // later requests keep being served.
                    try { work(); }
                    catch {}
                }
            }) { IsBackground = true, Name = "Obdara vignettes" };
            // The shell objects are created and used only on this thread, which is set to
            // single-threaded apartment before it starts. IsBackground lets the process exit while
            // the thread waits on the queue.
            worker.SetApartmentState(System.Threading.ApartmentState.STA);
            worker.Start();
        }

        /// <summary>
        /// Mirrors the GDI BITMAP structure filled by GetObject; only Width and Height are read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NativeBitmap
        {
            public int Type, Width, Height, WidthBytes;
            public short Planes, BitsPixel;
            public IntPtr Bits;
        }

        /// <summary>
        /// A 40-byte BITMAPINFOHEADER followed by room for three colour entries, passed to
        /// GetDIBits.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BitmapInfo
        {
            public int Size, Width, Height;
            public short Planes, BitCount;
            public int Compression, SizeImage, XPels, YPels, ClrUsed, ClrImportant;
            public int Colors0, Colors1, Colors2;
        }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
         Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
        private interface IShellItemImageFactory
        {
            [PreserveSig]
            int GetImage(Size size, int flags, out IntPtr bitmap);
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(string path, IntPtr context,
            ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory item);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr o);
        [DllImport("gdi32.dll")] private static extern int GetObject(IntPtr o, int size, out NativeBitmap info);
        [DllImport("gdi32.dll")] private static extern int GetDIBits(IntPtr dc, IntPtr bitmap, uint start, uint lines, byte[] bits, ref BitmapInfo info, uint usage);
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr w);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr w, IntPtr dc);

        // wanted : la vignette est encore demandée au moment où elle arrive
        public static void Request(string path, int size, bool cloud,
                                   Func<bool> wanted, Action<Bitmap> done)
        {
            _work.Add(delegate ()
            {
                // Requests that are no longer wanted when their turn comes are dropped without any
                // shell call, and done is not called for them.
                if (wanted()) done(Load(path, size, cloud));
            });
        }

        private static Bitmap Load(string path, int size, bool cloud)
        {
            Guid iid = typeof(IShellItemImageFactory).GUID;
            IShellItemImageFactory item;
            if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out item) != 0)
                return null;   // fichier S3 déjà parti : l'icône reste en place
            IntPtr handle = IntPtr.Zero;
            try
            {
                // 4 = icône seulement : le contenu d'un fichier distant n'est pas lu
                if (item.GetImage(new Size(size, size), cloud ? 4 : 0, out handle) != 0)
                    return null;
                return ToBitmap(handle);
            }
            finally
            {
                // Runs after ToBitmap has copied the pixels into managed memory, so the HBITMAP
                // and the COM item are freed on every path.
                if (handle != IntPtr.Zero) DeleteObject(handle);
                Marshal.ReleaseComObject(item);
            }
        }

        private static Bitmap ToBitmap(IntPtr handle)
        {
            NativeBitmap info;
            if (GetObject(handle, Marshal.SizeOf(typeof(NativeBitmap)), out info) == 0
                || info.Width <= 0 || info.Height <= 0) return null;
            // A negative height requests top-down rows, matching Scan0 order. At 32 bits each
            // pixel takes 4 bytes, so a 96×96 thumbnail needs 36,864 bytes.
            var bmi = new BitmapInfo { Size = 40, Width = info.Width, Height = -info.Height, Planes = 1, BitCount = 32 };
            byte[] bits = new byte[info.Width * info.Height * 4];
            IntPtr dc = GetDC(IntPtr.Zero);
            try
            {
                // Usage 0 requests RGB colour values. A zero return means no lines were copied, so
                // no thumbnail is returned.
                if (GetDIBits(dc, handle, 0, (uint)info.Height, bits, ref bmi, 0) == 0) return null;
            }
            finally { ReleaseDC(IntPtr.Zero, dc); }

            bool alpha = false;
            // The scan stops at the first nonzero alpha byte. If every alpha byte is zero, the
            // image would draw fully transparent, so the next loop makes each pixel opaque.
            for (int i = 3; i < bits.Length && !alpha; i += 4) alpha = bits[i] != 0;
            if (!alpha)   // format premultiplie : il faut de l'alpha explicite
                for (int i = 3; i < bits.Length; i += 4) bits[i] = 255;

            var bitmap = new Bitmap(info.Width, info.Height, PixelFormat.Format32bppPArgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, info.Width, info.Height),
                                              ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            // A 32-bit row is width×4 bytes with no padding, so the whole buffer fits the locked
            // bits in a single copy.
            Marshal.Copy(bits, 0, data.Scan0, bits.Length);
            bitmap.UnlockBits(data);
            return bitmap;
        }
    }
}
