/*
 * Draws a borderless, click-through topmost window that holds an arrow image, plus two more
 * layered popup windows for a click halo and an activity glow. All three are rendered into
 * premultiplied 32-bit DIB sections and pushed to the screen with UpdateLayeredWindow. MoveTo
 * places the arrow so the target point sits a fixed scaled offset inside the image, and it
 * rebuilds the bitmap when the monitor's DPI scale changes. Pulse shows the halo below the arrow
 * and animates it from a 16 ms timer, while StartActivity and EndActivity drive a breathing glow
 * from a 32 ms timer that holds, then fades out. Both extra windows follow the arrow's origin, and
 * hiding the form stops both.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace IndependentInput {
    public sealed class CursorOverlay : Form {
        /// <summary>
        /// Length of one click halo animation; the phase passed to the halo art is elapsed time
        /// divided by this, running from 0 toward 1.
        /// </summary>
        const int PulseDurationMs = 620;
        const int BreathPeriodMs = 1800;
        /// <summary>
        /// After EndActivity the glow stays at full strength this long, then fades over
        /// ActivityFadeMs; OnActivityTick hides it once both have passed, 2250 ms in all.
        /// </summary>
        const int ActivityHoldMs = 1600;
        const int ActivityFadeMs = 650;
        /// <summary>
        /// Window message numbers handled in the WndProc methods; the extended style and
        /// SetWindowPos flag values below follow the Win32 headers.
        /// </summary>
        const int WmMouseActivate = 0x0021, WmNcHitTest = 0x0084, WmDpiChanged = 0x02e0;
        const int WsExTopMost = 0x00000008;
        const int WsExTransparent = 0x00000020, WsExToolWindow = 0x00000080;
        const int WsExLayered = 0x00080000, WsExNoActivate = 0x08000000;
        const uint SwpNoSize = 0x0001, SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010;
        const uint SwpShowWindow = 0x0040, SwpNoOwnerZOrder = 0x0200;

        /// <summary>
        /// One bitmap per layered window: the arrow form, the halo window and the glow window. The
        /// halo and glow surfaces are rebuilt to match the arrow surface's size whenever they are
        /// used.
        /// </summary>
        Surface surface, haloSurface, activitySurface;
        /// <summary>
        /// hotspot is the last requested screen point, kept so a DPI change can replay MoveTo;
        /// origin is the arrow window's top-left; haloOrigin and haloScale freeze the placement at
        /// the click so a running halo does not follow later moves.
        /// </summary>
        Point hotspot, origin, haloOrigin;
        float scale, haloScale;
        /// <summary>
        /// Cache for MonitorScale holding the last monitor queried and its scale; a DPI change
        /// message clears dpiMonitor to force a fresh query.
        /// </summary>
        IntPtr dpiMonitor;
        float dpiScale = 1f;
        /// <summary>
        /// Set while a deferred refresh is queued, so repeated DPI messages post only one MoveTo.
        /// </summary>
        bool dpiRefreshPending;

        enum Layer { Arrow, Click, Activity }

        /// <summary>
        /// Matches the Win32 BITMAPINFOHEADER layout passed to CreateDIBSection.
        /// </summary>
        struct BitmapInfoHeader {
            public uint Size;
            public int Width, Height;
            public ushort Planes, BitCount;
            public uint Compression, SizeImage;
            public int XPelsPerMeter, YPelsPerMeter;
            public uint ColorsUsed, ColorsImportant;
        }

        /// <summary>
        /// Pack = 1 keeps the four bytes contiguous, as the Win32 BLENDFUNCTION layout expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct BlendFunction {
            public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat;
        }

        [DllImport("user32.dll", EntryPoint = "MonitorFromPoint")]
        static extern IntPtr MonitorFromPoint(Point point, uint flags);

        [DllImport("shcore.dll", EntryPoint = "GetDpiForMonitor")]
        static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint x, out uint y);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos", SetLastError = true)]
        static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y,
            int width, int height, uint flags);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        static extern bool ShowWindow(IntPtr window, int command);

        [DllImport("user32.dll", EntryPoint = "UpdateLayeredWindow", SetLastError = true)]
        static extern bool UpdateLayeredWindow(IntPtr window, IntPtr screen, ref Point dest,
            ref Size size, IntPtr sourceDC, ref Point source, uint colorKey,
            ref BlendFunction blend, uint flags);

        [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC", SetLastError = true)]
        static extern IntPtr CreateCompatibleDC(IntPtr dc);

        [DllImport("gdi32.dll", EntryPoint = "CreateDIBSection", SetLastError = true)]
        static extern IntPtr CreateDIBSection(IntPtr dc, ref BitmapInfoHeader header,
            uint usage, out IntPtr bits, IntPtr section, uint offset);

        [DllImport("gdi32.dll", EntryPoint = "SelectObject", SetLastError = true)]
        static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);

        [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
        static extern bool DeleteDC(IntPtr dc);

        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        static extern bool DeleteObject(IntPtr obj);

        /// <summary>
        /// Owns a memory DC with a 32-bit DIB selected into it, and a GDI+ Bitmap over the same
        /// pixel memory, so drawing through Graphics lands in the bits UpdateLayeredWindow reads.
        /// It must be disposed to release the GDI handles.
        /// </summary>
        sealed class Surface : IDisposable {
            public readonly Size Size;
            IntPtr dc, dib, oldBitmap;
            Bitmap bitmap;
            /// <summary>
            /// True once the glow art is in the bitmap; later glow frames then only change the
            /// constant alpha instead of redrawing.
            /// </summary>
            bool activityInkReady;

            public Surface(Size size) {
                Size = size;
                try {
                    dc = CreateCompatibleDC(IntPtr.Zero);
                    if (dc == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());

                    // A negative height makes the DIB top-down, so its first row is the top one,
                    // matching the Bitmap built over it with a positive stride.
                    var header = new BitmapInfoHeader {
                        Size = (uint)Marshal.SizeOf(typeof(BitmapInfoHeader)),
                        Width = size.Width,
                        Height = -size.Height,
                        Planes = 1,
                        BitCount = 32,
                    };
                    IntPtr bits;
                    dib = CreateDIBSection(dc, ref header, 0, out bits, IntPtr.Zero, 0);
                    if (dib == IntPtr.Zero || bits == IntPtr.Zero) {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }

                    // SelectObject returns the previously selected bitmap, which Dispose puts
                    // back; a null or HGDI_ERROR result counts as failure.
                    oldBitmap = SelectObject(dc, dib);
                    if (oldBitmap == IntPtr.Zero || oldBitmap == new IntPtr(-1)) {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    // The stride is width times 4 bytes, and the premultiplied ARGB format matches
                    // the per-pixel alpha mode given to UpdateLayeredWindow.
                    bitmap = new Bitmap(size.Width, size.Height, size.Width * 4,
                        System.Drawing.Imaging.PixelFormat.Format32bppPArgb, bits);
                } catch {
                    // Releases whatever was created before the failure, so a half-built surface
                    // leaks no handles.
                    Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Redraws the layer art unless it is the glow and its art is already drawn, then
            /// pushes the bitmap to the window at destination, sizing the window to Size; alpha
            /// scales the whole image on top of the per-pixel alpha.
            /// </summary>
            public void Present(IntPtr window, Point destination, float scale,
                Layer layer, float phase = 0f, byte alpha = 255) {
                if (layer != Layer.Activity || !activityInkReady) {
                    using (var g = Graphics.FromImage(bitmap)) {
                        g.Clear(Color.Transparent);
                        if (layer == Layer.Arrow) CursorArt.Draw(g, scale, -1f);
                        else if (layer == Layer.Click) CursorArt.DrawHalo(g, scale, phase);
                        else CursorArt.DrawActivityInk(g, scale);
                        // The synchronous flush makes GDI+ finish writing pixels before GDI reads
                        // the DC.
                        g.Flush(FlushIntention.Sync);
                    }
                    activityInkReady = layer == Layer.Activity;
                }
                Point source = Point.Empty;
                Size size = Size;
                // AlphaFormat 1 is AC_SRC_ALPHA, telling Windows the pixels carry premultiplied
                // alpha.
                var blend = new BlendFunction {
                    SourceConstantAlpha = alpha,
                    AlphaFormat = 1,
                };
                // Flag 2 is ULW_ALPHA. Failure throws, and the animation callers catch
                // Win32Exception to stop their layer.
                if (!UpdateLayeredWindow(window, IntPtr.Zero, ref destination, ref size, dc,
                    ref source, 0, ref blend, 2)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }

            public void Dispose() {
                if (bitmap != null) { bitmap.Dispose(); bitmap = null; }
                // The old bitmap is selected back so the DC no longer holds the DIB when the DIB
                // is deleted.
                if (oldBitmap != IntPtr.Zero && oldBitmap != new IntPtr(-1)) SelectObject(dc, oldBitmap);
                if (dc != IntPtr.Zero) { DeleteDC(dc); dc = IntPtr.Zero; }
                if (dib != IntPtr.Zero) { DeleteObject(dib); dib = IntPtr.Zero; }
                oldBitmap = IntPtr.Zero;
            }
        }

        /// <summary>
        /// A bare popup window for the halo or glow, created on first use by EnsureHandle and kept
        /// until disposal.
        /// </summary>
        sealed class HaloWindow : NativeWindow {
            readonly string caption;

            public HaloWindow(string caption) { this.caption = caption; }

            public void EnsureHandle() {
                if (Handle != IntPtr.Zero) return;
                // 0x80000000 is WS_POPUP; the extended styles make the window layered,
                // click-through, a tool window, non-activating and topmost.
                CreateHandle(new CreateParams {
                    Caption = caption,
                    Style = unchecked((int)0x80000000),
                    ExStyle = WsExLayered | WsExTransparent | WsExToolWindow
                        | WsExNoActivate | WsExTopMost,
                });
            }

            protected override void WndProc(ref Message m) {
                // Mouse activation is answered with MA_NOACTIVATEANDEAT and hit testing with
                // HTTRANSPARENT, as in the form's own WndProc, so clicks pass to the windows
                // below.
                if (m.Msg == WmMouseActivate) {
                    m.Result = new IntPtr(3);
                    return;
                }
                if (m.Msg == WmNcHitTest) {
                    m.Result = new IntPtr(-1);
                    return;
                }
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Drives halo frames about every 16 ms, while pulseClock measures progress.
        /// </summary>
        readonly System.Windows.Forms.Timer pulseTimer =
            new System.Windows.Forms.Timer { Interval = 16 };
        readonly Stopwatch pulseClock = new Stopwatch();
        readonly HaloWindow halo = new HaloWindow("AI click halo");
        readonly HaloWindow activity = new HaloWindow("AI activity glow");
        /// <summary>
        /// Glow ticks come every 32 ms. activityClock sets the breathing phase, and idleClock,
        /// which runs only after EndActivity, sets the fade.
        /// </summary>
        readonly System.Windows.Forms.Timer activityTimer =
            new System.Windows.Forms.Timer { Interval = 32 };
        readonly Stopwatch activityClock = new Stopwatch();
        readonly Stopwatch idleClock = new Stopwatch();

        public CursorOverlay() {
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            Text = "AI cursor";
            pulseTimer.Tick += OnPulseTick;
            activityTimer.Tick += OnActivityTick;
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        /// <summary>
        /// Adds click-through, tool window, layered and non-activating styles to the form's own
        /// window.
        /// </summary>
        protected override CreateParams CreateParams {
            get {
                var parameters = base.CreateParams;
                parameters.ExStyle |= WsExTransparent | WsExToolWindow
                    | WsExLayered | WsExNoActivate;
                return parameters;
            }
        }

        /// <summary>
        /// Places the arrow so screenPoint sits 36 scaled pixels right of and below the window's
        /// top-left. At 144 DPI the scale is 1.5, so the surface is 138 by 140 pixels (93 × 1.5 =
        /// 139.5, rounded up) and the origin is the point minus 54 on each axis.
        /// </summary>
        public void MoveTo(Point screenPoint) {
            float pointScale = MonitorScale(screenPoint);
            bool rescaled = surface == null || pointScale != scale;
            if (rescaled) {
                // The new surface is built before the old one is disposed, so a failed allocation
                // throws with the previous surface still usable.
                var replacement = new Surface(new Size((int)Math.Ceiling(CursorArt.Width * pointScale),
                    (int)Math.Ceiling(CursorArt.Height * pointScale)));
                if (surface != null) surface.Dispose();
                surface = replacement;
                scale = pointScale;
            }
            hotspot = screenPoint;
            var windowOrigin = new Point(screenPoint.X - (int)Math.Round(CursorArt.HotspotX * scale),
                screenPoint.Y - (int)Math.Round(CursorArt.HotspotY * scale));
            bool moved = windowOrigin != origin;
            origin = windowOrigin;
            // On first show, the code sets the bounds, paints, then shows the window and raises it
            // within the topmost band. A rescale while visible repaints, and UpdateLayeredWindow
            // moves and resizes in the same call; a plain move only repositions, without changing
            // z-order.
            if (!Visible) {
                Bounds = new Rectangle(origin, surface.Size);
                surface.Present(Handle, origin, scale, Layer.Arrow);
                Show();
                Position(true);
            } else if (rescaled) {
                surface.Present(Handle, origin, scale, Layer.Arrow);
            } else if (moved) {
                Position(false);
            }
            // A running glow follows the arrow: after a rescale it is repainted at the new size
            // and origin, otherwise it is only moved. A failure hides the glow rather than failing
            // the move.
            if (activityTimer.Enabled && (rescaled || moved)) {
                try {
                    if (rescaled) {
                        PaintActivity();
                    } else if (!SetWindowPos(activity.Handle, IntPtr.Zero,
                        origin.X, origin.Y, 0, 0,
                        SwpNoSize | SwpNoZOrder | SwpNoOwnerZOrder | SwpNoActivate)) {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                } catch (Win32Exception) {
                    StopActivity();
                }
            }
        }

        /// <summary>
        /// Does nothing while the arrow is hidden. Resetting idleClock cancels any fade begun by
        /// EndActivity, so a glow that is already running simply returns to full strength.
        /// </summary>
        public void StartActivity() {
            if (!Visible) return;
            idleClock.Reset();
            if (activityTimer.Enabled) return;
            try {
                activity.EnsureHandle();
                activityClock.Restart();
                PaintActivity();
                // HWND_TOPMOST together with SWP_SHOWWINDOW shows the glow at origin without
                // activating it.
                if (!SetWindowPos(activity.Handle, new IntPtr(-1), origin.X, origin.Y, 0, 0,
                    SwpShowWindow | SwpNoSize | SwpNoActivate | SwpNoOwnerZOrder)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                activityTimer.Start();
            } catch (Exception) {
                StopActivity();
            }
        }

        /// <summary>
        /// Starts the idle clock only while a glow is running; the glow then keeps full strength
        /// for ActivityHoldMs before fading.
        /// </summary>
        public void EndActivity() {
            if (activityTimer.Enabled) idleClock.Restart();
        }

        /// <summary>
        /// Keeps the glow surface the same size as the arrow surface and presents it with an alpha
        /// taken from the breathing phase and the fade.
        /// </summary>
        void PaintActivity() {
            if (activitySurface == null || activitySurface.Size != surface.Size) {
                var replacement = new Surface(surface.Size);
                if (activitySurface != null) activitySurface.Dispose();
                activitySurface = replacement;
            }
            // idle runs from 0 to 1 across the fade window and is clamped; a reset idleClock reads
            // 0, so there is no fade. Example: 1925 ms idle gives (1925 - 1600) / 650 = 0.5, the
            // smoothstep 3x² - 2x³ also gives 0.5, so fade is 0.5.
            float idle = Math.Max(0f, Math.Min(1f,
                (idleClock.ElapsedMilliseconds - ActivityHoldMs) / (float)ActivityFadeMs));
            float fade = 1f - (idle * idle * (3f - 2f * idle));
            // The quarter-period offset of 450 ms makes the phase start at 0.25 when the glow
            // appears.
            float phase = ((activityClock.ElapsedMilliseconds + BreathPeriodMs / 4)
                % BreathPeriodMs) / (float)BreathPeriodMs;
            activitySurface.Present(activity.Handle, origin, scale, Layer.Activity,
                0f, CursorArt.ActivityAlpha(phase, fade));
        }

        void OnActivityTick(object sender, EventArgs e) {
            // Ignores ticks that were already queued when the timer was stopped.
            if (!activityTimer.Enabled) return;
            if (idleClock.ElapsedMilliseconds >= ActivityHoldMs + ActivityFadeMs) {
                StopActivity();
                return;
            }
            try { PaintActivity(); } catch (Exception) { StopActivity(); }
        }

        void StopActivity() {
            activityTimer.Stop();
            activityClock.Reset();
            idleClock.Reset();
            if (activity.Handle != IntPtr.Zero) ShowWindow(activity.Handle, 0);
        }

        /// <summary>
        /// With raise the window is reordered to HWND_TOPMOST; otherwise SWP_NOZORDER moves it
        /// without touching its z position.
        /// </summary>
        void Position(bool raise) {
            uint flags = SwpNoSize | SwpNoActivate | SwpNoOwnerZOrder;
            if (!raise) flags |= SwpNoZOrder;
            if (!SetWindowPos(Handle, new IntPtr(-1), origin.X, origin.Y, 0, 0, flags)) {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Shows the click halo at the arrow's current place and scale. Passing the form's handle
        /// as the insert-after window puts the halo directly below the arrow. A new click restarts
        /// the animation from phase 0.
        /// </summary>
        public void Pulse() {
            if (!Visible) return;
            try {
                halo.EnsureHandle();
                if (haloSurface == null || haloSurface.Size != surface.Size) {
                    var replacement = new Surface(surface.Size);
                    if (haloSurface != null) haloSurface.Dispose();
                    haloSurface = replacement;
                }
                haloOrigin = origin;
                haloScale = scale;
                haloSurface.Present(halo.Handle, haloOrigin, haloScale, Layer.Click);
                if (!SetWindowPos(halo.Handle, Handle, haloOrigin.X, haloOrigin.Y, 0, 0,
                    SwpShowWindow | SwpNoSize | SwpNoActivate | SwpNoOwnerZOrder)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                pulseClock.Restart();
                pulseTimer.Start();
            } catch (Win32Exception) {
                StopPulse();
            }
        }

        void StopPulse() {
            pulseTimer.Stop();
            pulseClock.Reset();
            if (halo.Handle != IntPtr.Zero) ShowWindow(halo.Handle, 0);
        }

        /// <summary>
        /// Stops once the duration has passed or the clock was reset; otherwise redraws the halo
        /// with phase elapsed / 620, so 310 ms gives 0.5.
        /// </summary>
        void OnPulseTick(object sender, EventArgs e) {
            long elapsed = pulseClock.ElapsedMilliseconds;
            if (!pulseClock.IsRunning || elapsed >= PulseDurationMs) {
                StopPulse();
                return;
            }
            try {
                haloSurface.Present(halo.Handle, haloOrigin, haloScale, Layer.Click,
                    elapsed / (float)PulseDurationMs, 255);
            } catch (Win32Exception) {
                StopPulse();
            }
        }

        protected override void OnVisibleChanged(EventArgs e) {
            base.OnVisibleChanged(e);
            // Hiding the arrow also hides the halo and glow; the disposal checks keep this out of
            // teardown.
            if (!Visible && !Disposing && !IsDisposed) {
                StopPulse();
                StopActivity();
            }
        }

        protected override void WndProc(ref Message m) {
            // The overlay never takes focus or mouse input: activation is refused with
            // MA_NOACTIVATEANDEAT, and HTTRANSPARENT sends clicks to the window beneath.
            if (m.Msg == WmMouseActivate) {
                m.Result = new IntPtr(3);
                return;
            }
            if (m.Msg == WmNcHitTest) {
                m.Result = new IntPtr(-1);
                return;
            }
            // Clearing the cached monitor forces MonitorScale to query again. The posted MoveTo
            // runs after this message returns and rebuilds the surface at the new scale.
            if (m.Msg == WmDpiChanged) {
                dpiMonitor = IntPtr.Zero;
                if (Visible && !Disposing && !dpiRefreshPending) {
                    dpiRefreshPending = true;
                    BeginInvoke((Action)(() => {
                        dpiRefreshPending = false;
                        if (!Disposing && !IsDisposed && Visible) MoveTo(hotspot);
                    }));
                }
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Timers are disposed first so no tick touches a surface after it is freed; the halo and
        /// glow windows are destroyed before their bitmaps are released.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                pulseTimer.Dispose();
                activityTimer.Dispose();
                if (activity.Handle != IntPtr.Zero) activity.DestroyHandle();
                if (activitySurface != null) {
                    activitySurface.Dispose();
                    activitySurface = null;
                }
                if (halo.Handle != IntPtr.Zero) halo.DestroyHandle();
                if (haloSurface != null) {
                    haloSurface.Dispose();
                    haloSurface = null;
                }
                if (surface != null) {
                    surface.Dispose();
                    surface = null;
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns the DPI scale of the monitor nearest point, where 96 DPI gives 1, and caches the
        /// result for that monitor. If shcore.dll or GetDpiForMonitor is absent, or the call fails,
        /// the scale stays 1.
        /// </summary>
        float MonitorScale(Point point) {
            IntPtr monitor = MonitorFromPoint(point, 2); // MONITOR_DEFAULTTONEAREST
            if (monitor == IntPtr.Zero) return 1f;
            if (monitor == dpiMonitor) return dpiScale;
            dpiMonitor = monitor;
            dpiScale = 1f;
            try {
                uint x, y;
                // Type 0 is MDT_EFFECTIVE_DPI, and only the horizontal value is used.
                if (GetDpiForMonitor(monitor, 0, out x, out y) == 0 && x > 0) {
                    dpiScale = x / 96f;
                }
            } catch (DllNotFoundException) {
            } catch (EntryPointNotFoundException) {
            }
            return dpiScale;
        }
    }
}
