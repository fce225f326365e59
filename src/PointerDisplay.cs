/*
 * Moves the CursorOverlay toward requested screen points, either jumping there or gliding on a 15
 * ms WinForms timer, and forwards activity and click calls to it. Every public call runs
 * synchronously on the thread that owns the supplied control, so the overlay and timer are created
 * and touched only there. MoveCore chooses between a snap and a timed glide, and Advance eases the
 * pointer toward destination on each tick. The process and window recorded at each snap decide
 * whether a later move counts as staying in the same window.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace IndependentInput {
    internal sealed class PointerDisplay : IDisposable {
        const int FrameIntervalMs = 15;
        /// <summary>
        /// Moves of 6 pixels or less (squared distance 36) jump instead of gliding.
        /// </summary>
        const int DirectDistanceSquared = 36;
        readonly Control dispatcher;
        CursorOverlay overlay;
        Timer timer;
        int processId;
        IntPtr window;
        Point position, destination;
        /// <summary>
        /// Stopwatch timestamps of the previous animation frame, the planned arrival and the
        /// previous MoveCore call, where 0 means no previous call.
        /// </summary>
        long lastFrame, arrival, lastMoveRequest;
        Point lastRequestedPoint;
        bool disposed;

        public PointerDisplay(Control ui) {
            if (ui == null || !ui.IsHandleCreated) {
                throw new ArgumentException(
                    "A UI dispatcher with an existing handle is required.", "ui");
            }
            dispatcher = ui;
            OnUi(delegate {
                overlay = new CursorOverlay();
                timer = new Timer { Interval = FrameIntervalMs };
                timer.Tick += Advance;
            });
        }

        /// <summary>
        /// Allowed after disposal, where it reports false instead of throwing.
        /// </summary>
        public bool Visible {
            get {
                bool visible = false;
                OnUi(delegate { visible = !disposed && overlay.Visible; }, true);
                return visible;
            }
        }

        public void Move(Point screen, int pid, IntPtr hwnd) {
            OnUi(delegate {
                MoveCore(screen, pid, hwnd);
                overlay.StartActivity();
            });
        }

        public void Snap(Point screen, int pid, IntPtr hwnd) {
            OnUi(delegate {
                SnapCore(screen, pid, hwnd);
                overlay.StartActivity();
            });
        }

        /// <summary>
        /// Snaps to screen unless keepPointer is set and the overlay is already shown for the same
        /// process and window. Clearing lastMoveRequest stops the next Move from counting as a
        /// quick follow-up.
        /// </summary>
        public void KeyboardActivity(Point screen, int pid, IntPtr hwnd, bool keepPointer) {
            OnUi(delegate {
                if (!keepPointer || !overlay.Visible
                    || processId != pid || window != hwnd) {
                    lastMoveRequest = 0;
                    SnapCore(screen, pid, hwnd);
                }
                overlay.StartActivity();
            });
        }

        public void EndActivity() {
            OnUi(delegate { overlay.EndActivity(); });
        }

        public void Pulse() {
            OnUi(delegate { overlay.Pulse(); });
        }

        public void Hide() {
            OnUi(delegate {
                timer.Stop();
                lastMoveRequest = 0;
                overlay.Hide();
            });
        }

        /// <summary>
        /// From another thread, Invoke blocks until the action has run on the UI thread, and the
        /// disposed check is made there.
        /// </summary>
        void OnUi(Action action, bool allowDisposed = false) {
            if (dispatcher.InvokeRequired) {
                dispatcher.Invoke(new Action(delegate { OnUi(action, allowDisposed); }));
                return;
            }
            if (disposed && !allowDisposed) throw new ObjectDisposedException("PointerDisplay");
            action();
        }

        void MoveCore(Point screen, int pid, IntPtr hwnd) {
            long now = Stopwatch.GetTimestamp();
            double fromX = screen.X - position.X;
            double fromY = screen.Y - position.Y;
            double distanceSquared = fromX * fromX + fromY * fromY;
            bool sameWindow = overlay.Visible && processId == pid && window == hwnd;
            // A repeated request for the point already being glided to leaves the animation
            // untouched.
            if (sameWindow && timer.Enabled && destination == screen) return;
            double sourceX = screen.X - lastRequestedPoint.X;
            double sourceY = screen.Y - lastRequestedPoint.Y;
            // chase marks a quick follow-up: the same window, within 35 ms of the previous request
            // and within 48 pixels of the previously requested point. Such moves snap within 64
            // pixels and otherwise glide in 24 ms.
            bool chase = sameWindow && lastMoveRequest != 0
                && now - lastMoveRequest <= Stopwatch.Frequency * 35 / 1000
                && sourceX * sourceX + sourceY * sourceY <= 48 * 48;
            lastMoveRequest = now;
            lastRequestedPoint = screen;
            if (!sameWindow || distanceSquared <= DirectDistanceSquared
                || (chase && distanceSquared <= 64 * 64)) {
                SnapCore(screen, pid, hwnd);
                return;
            }
            // lastFrame is reset only when starting from rest; a running glide keeps its frame
            // time and is retargeted.
            if (!timer.Enabled) lastFrame = now;
            destination = screen;
            // Glide time grows with distance up to a cap: 200 pixels gives 82 + 24 = 106 ms, and
            // 400 pixels or more gives 130 ms.
            double milliseconds = chase ? 24 : Math.Min(130, 82 + Math.Sqrt(distanceSquared) * 0.12);
            arrival = now + (long)(milliseconds * Stopwatch.Frequency / 1000);
            timer.Start();
        }

        void SnapCore(Point screen, int pid, IntPtr hwnd) {
            timer.Stop();
            overlay.MoveTo(screen);
            position = screen;
            processId = pid;
            window = hwnd;
        }

        void Advance(object sender, EventArgs args) {
            if (!timer.Enabled) return;
            long now = Stopwatch.GetTimestamp();
            // Each tick covers the share of the remaining time that has passed, eased with x(2 -
            // x). For example, 15 ms into 105 ms remaining gives 1/7, eased to about 0.27 of the
            // remaining distance. Once arrival passes the share is 1, so the pointer lands on
            // destination and the timer stops.
            double linear = now >= arrival ? 1 : (double)(now - lastFrame) / (arrival - lastFrame);
            lastFrame = now;
            double eased = linear * (2 - linear);
            var next = new Point(
                (int)Math.Round(position.X + (destination.X - position.X) * eased),
                (int)Math.Round(position.Y + (destination.Y - position.Y) * eased));
            try {
                if (position != next) {
                    overlay.MoveTo(next);
                    position = next;
                }
                if (next == destination) timer.Stop();
            } catch (Win32Exception) {
                timer.Stop();
            }
        }

        /// <summary>
        /// A second call does nothing; after disposal, every other call except Visible throws
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose() {
            OnUi(delegate {
                if (disposed) return;
                disposed = true;
                timer.Dispose();
                overlay.Dispose();
            }, true);
        }
    }
}
