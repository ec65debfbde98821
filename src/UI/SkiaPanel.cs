/*
 * Paints a Windows Forms control with SkiaSharp into a pixel buffer it allocates itself and copies
 * that buffer to the window. On each OnPaint the unmanaged buffer is resized if needed, a Skia
 * surface is wrapped around it, and PaintSurface subscribers draw into it. The result is copied to
 * the window DC with SetDIBitsToDevice, or, once that has failed, through a GDI+ Bitmap that
 * points at the same memory. The buffer, its size and the fallback bitmap are tied together:
 * FreeBuffer releases the bitmap before the memory it points into. Draw, blit and total frame
 * times are kept as running averages.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SkiaSharp;
using Pelrerio.Libs;

namespace USBPolygraph2.UI
{
    /// <summary>A control that paints with Skia onto a buffer we own and blits it to the window.
    ///
    /// The pixel buffer is allocated once per size and Skia wraps it directly: the surface it paints into IS the buffer
    /// later handed to SetDIBitsToDevice, so there are no intermediate copies and nothing is allocated per frame.
    ///
    /// If the direct copy ever fails, a GDI+ bitmap over the same buffer is used instead, from then on.</summary>
    [DesignerCategory("Code")]
    public class SkiaPanel : Control
    {
        public event EventHandler<SkiaPaintEventArgs> PaintSurface;

        /// <summary>
        /// Unmanaged BGRA premultiplied buffer, bufW * bufH * 4 bytes with a stride of bufW * 4;
        /// owned here and freed only by FreeBuffer.
        /// </summary>
        private IntPtr pixels = IntPtr.Zero;
        private int bufW, bufH;
        /// <summary>
        /// Once set, it is never cleared, so every later frame goes straight to the GDI+ copy.
        /// </summary>
        private bool directCopyFailed;
        private Bitmap fallbackBitmap;   // only ever created if the direct copy fails
        /// <summary>
        /// Set only when the Skia native library cannot be loaded; other exceptions are logged and
        /// retried on the next paint.
        /// </summary>
        private bool paintFailed;

        // Running averages of the paint timings, in milliseconds.
        public double AverageFrameMs { get; private set; }
        public double AverageDrawMs { get; private set; }
        public double AverageBlitMs { get; private set; }

        [DllImport("gdi32.dll")]
        private static extern int SetDIBitsToDevice(IntPtr hdc, int xDest, int yDest, uint w, uint h,
                                                    int xSrc, int ySrc, uint startScan, uint cLines,
                                                    IntPtr bits, ref BITMAPINFOHEADER bmi, uint colorUse);

        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFOHEADER
        {
            public uint biSize;
            public int biWidth;
            public int biHeight;
            public ushort biPlanes;
            public ushort biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;
        }

        public SkiaPanel()
        {
            // Opaque with all painting in WM_PAINT means Windows never erases the background
            // first; the buffer covers every pixel, so there is no flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque
                   | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
            // Double buffering is off because the control already paints into its own full-size
            // buffer.
            SetStyle(ControlStyles.OptimizedDoubleBuffer, false);
            SetStyle(ControlStyles.Selectable, false);
            DoubleBuffered = false;
            TabStop = false;
            BackColor = Color.Black;
        }

        private static double Ms(long ticks) { return ticks * 1000.0 / Stopwatch.Frequency; }

        /// <summary>
        /// Exponential moving average with weight 0.1, seeded by the first value; for example avg
        /// 10 and a new 20 gives 11.
        /// </summary>
        private static double Ease(double avg, double v) { return avg > 0 ? avg * 0.9 + v * 0.1 : v; }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Clamped to at least 1 so a minimised or zero-sized control still gets a valid buffer
            // and surface.
            int w = Math.Max(1, ClientSize.Width);
            int h = Math.Max(1, ClientSize.Height);

            if (paintFailed)
            {
                // Drawing can never succeed, so do not repeat the exception every frame.
                e.Graphics.Clear(BackColor);
                return;
            }

            try
            {
                long t0 = Stopwatch.GetTimestamp();

                if (pixels == IntPtr.Zero || bufW != w || bufH != h)
                {
                    // The buffer is replaced on every size change; FreeBuffer also drops the
                    // fallback bitmap, which points into the old memory.
                    FreeBuffer();
                    // Wrapped directly by Skia: the surface paints into this buffer and
                    // the blit reads from it, with no copies and no per-frame allocation.
                    pixels = Marshal.AllocHGlobal(w * h * 4);
                    bufW = w;
                    bufH = h;
                }

                // Skia draws straight into pixels with the same layout the blit describes: 32-bit
                // BGRA, premultiplied, w * 4 bytes per row.
                using (SKSurface surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul), pixels, w * 4))
                {
                    if (surface != null)
                    {
                        if (PaintSurface != null)
                            PaintSurface(this, new SkiaPaintEventArgs(surface.Canvas, w, h));
                        else
                            surface.Canvas.Clear(SKColors.Black);
                        // Flush makes sure Skia has finished writing into the buffer before GDI
                        // reads it.
                        surface.Canvas.Flush();
                    }
                }
                long tDraw = Stopwatch.GetTimestamp();

                // Copy-only blit straight from our buffer to whatever DC GDI+ has for the client area.
                if (directCopyFailed || !CopyDirect(e.Graphics, w, h))
                {
                    if (!directCopyFailed)
                    {
                        directCopyFailed = true;
                        swLog.Info("SkiaPanel: direct copy failed, using GDI+ copy");
                    }
                    CopyGdiPlus(e.Graphics, w, h);
                }
                long tBlit = Stopwatch.GetTimestamp();
                AverageDrawMs = Ease(AverageDrawMs, Ms(tDraw - t0));
                AverageBlitMs = Ease(AverageBlitMs, Ms(tBlit - tDraw));
                AverageFrameMs = Ease(AverageFrameMs, Ms(tBlit - t0));
            }
            catch (DllNotFoundException nf)
            {
                paintFailed = true;
                swLog.Error("SkiaPanel: libSkiaSharp.dll not found", nf);
                // Clearing to BackColor keeps the window from showing stale contents after a
                // failed paint.
                e.Graphics.Clear(BackColor);
            }
            catch (Exception x)
            {
                swLog.Error("SkiaPanel.OnPaint", x);
                e.Graphics.Clear(BackColor);
            }
        }

        // Top-down DIB description: biHeight is negative so the buffer's row 0 goes to the
        // top of the destination without any extra flip.
        private bool CopyDirect(Graphics g, int w, int h)
        {
            BITMAPINFOHEADER bmi = new BITMAPINFOHEADER();
            bmi.biSize = (uint)Marshal.SizeOf(typeof(BITMAPINFOHEADER));
            bmi.biWidth = w;
            // biCompression 0 is BI_RGB, uncompressed.
            bmi.biHeight = -h;
            bmi.biPlanes = 1;
            bmi.biBitCount = 32;
            bmi.biCompression = 0;

            // The HDC is held only for the single call and released in finally, since the Graphics
            // cannot be used while it is out.
            IntPtr hdc = g.GetHdc();
            try
            {
                // SetDIBitsToDevice returns the number of scan lines copied, so zero is treated as
                // failure; colorUse 0 is DIB_RGB_COLORS.
                int lines = SetDIBitsToDevice(hdc, 0, 0, (uint)w, (uint)h, 0, 0, 0, (uint)h, pixels, ref bmi, 0);
                return lines > 0;
            }
            // A missing gdi32 entry point (as under Mono) is a failed direct copy as well.
            catch (EntryPointNotFoundException) { return false; }
            catch (DllNotFoundException) { return false; }
            finally { g.ReleaseHdc(hdc); }
        }

        // Used only when the direct copy refuses. A Bitmap header that points at the
        // same buffer, recreated only when the size changes.
        private void CopyGdiPlus(Graphics g, int w, int h)
        {
            if (fallbackBitmap == null || fallbackBitmap.Width != w || fallbackBitmap.Height != h)
            {
                if (fallbackBitmap != null) fallbackBitmap.Dispose();
                // This Bitmap constructor reads the existing memory in place, so the bitmap must
                // be disposed before pixels is freed, as FreeBuffer does.
                fallbackBitmap = new Bitmap(w, h, w * 4, PixelFormat.Format32bppPArgb, pixels);
            }
            // SourceCopy writes pixels without blending, and nearest-neighbour keeps the unscaled
            // draw exact.
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.DrawImageUnscaled(fallbackBitmap, 0, 0);
        }

        private void FreeBuffer()
        {
            if (fallbackBitmap != null) { fallbackBitmap.Dispose(); fallbackBitmap = null; }
            if (pixels != IntPtr.Zero) { Marshal.FreeHGlobal(pixels); pixels = IntPtr.Zero; }
            bufW = bufH = 0;
        }

        protected override void Dispose(bool disposing)
        {
            // The buffer is freed whether or not disposing is true, because it is unmanaged
            // memory.
            FreeBuffer();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Carries the canvas and its pixel size to PaintSurface handlers; the surface behind the
    /// canvas is disposed after the event returns, so the canvas must not be kept.
    /// </summary>
    public class SkiaPaintEventArgs : EventArgs
    {
        public SKCanvas Canvas { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public SkiaPaintEventArgs(SKCanvas canvas, int width, int height) { Canvas = canvas; Width = width; Height = height; }
    }
}
