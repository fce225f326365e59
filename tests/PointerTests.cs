/*
 * The pointer's jobs and the program's start, each typed into the program as a user would and
 * read back from the desktop stand-in's trace. The sample desktop has a 96 DPI monitor at the
 * left and a 144 DPI one from x 1920; 0x10010 is a window of process 4100, 0x20010 one of 4200.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IndependentInput.Tests {
    /// <summary>
    /// Each test starts its own ProgramRun, so every program, trace and picture folder is fresh,
    /// and the assembly attribute above keeps those processes from running at the same time.
    /// </summary>
    public class PointerTests {
        /// <summary>
        /// Indexing a Call by a key it lacks throws, so this needs every traced line to carry a
        /// window= word.
        /// </summary>
        static List<Call> Of(List<Call> calls, string window) {
            return calls.Where(call => call["window"] == window).ToList();
        }

        [Fact]
        public void StartAnswersMalformedLinesAndEndsOnQuit() {
            using (var run = new ProgramRun()) {
                // With only two words, every number parses, but no command takes that count, so
                // the usage line is printed.
                Assert.StartsWith("usage: ", run.Ask("snap 300"));
                // The x in position 2 fails TryNumber, and only position 5 may hold keep, so usage
                // is printed before the command is even looked at.
                Assert.StartsWith("usage: ", run.Ask("snap 300 x 4100 0x10010"));
                Assert.Equal("False", run.Ask("visible"));
                // Quit ends the input loop, which disposes the display and exits the message loop,
                // so Main returns 0.
                Assert.Equal(0, run.Quit());
            }
        }

        [Fact]
        public void SnapShowsTheArrowAtThePointAndStartsTheGlow() {
            using (var run = new ProgramRun()) {
                run.Send("snap 300 300 4100 0x10010");
                Assert.Equal("True", run.Ask("visible"));
                // Windows orders handles by first call, so calls[0] belongs to the arrow and the
                // second window is the glow.
                List<Call> calls = run.WaitFor(c => ProgramRun.Windows(c).Count == 2);
                Call arrow = calls[0];
                // On the 96 DPI monitor the surface sits 36 px up and left of the point: 300 − 36
                // = 264.
                Assert.Equal("264,264 92x93", arrow["pos"] + " " + arrow["size"]);
                // The arrow's tip lands on the point; beside it the surface is clear.
                Assert.Equal(255, run.PictureAlpha(arrow["window"], 51, 51));
                Assert.Equal(0, run.PictureAlpha(arrow["window"], 80, 10));
                // Only the glow's latest call counts, since it is redrawn while it breathes.
                Call glow = Of(calls, ProgramRun.Windows(calls)[1]).Last();
                Assert.Equal("264,264 1", glow["pos"] + " " + glow["shown"]);
            }
        }

        [Fact]
        public void MoveGlidesInTheSameWindowAndSnapsOtherwise() {
            using (var run = new ProgramRun()) {
                run.Send("snap 300 300 4100 0x10010", "move 600 500 4100 0x10010");
                string arrow = run.Trace()[0]["window"];
                // The glide ends where a snap to 600,500 would put the arrow: 600 − 36, 500 − 36.
                List<Call> glide = run.WaitFor(c => Of(c, arrow).Last()["pos"] == "564,464");
                // More than two distinct positions means the arrow passed at least one step
                // between 264,264 and 564,464.
                Assert.True(Of(glide, arrow).Select(call => call["pos"]).Distinct().Count() > 2);
                // A move of 6 px or less, and one to another window, snaps at once.
                string[][] snaps = {
                    new[] { "move 604 504 4100 0x10010", "568,468" },
                    new[] { "move 1200 300 4200 0x20010", "1164,264" },
                };
                // Each move must add exactly one arrow call, so a glide, which adds several, fails
                // Assert.Single.
                foreach (string[] move in snaps) {
                    int before = Of(run.Trace(), arrow).Count;
                    run.Send(move[0]);
                    Assert.Equal(move[1], Assert.Single(Of(run.Trace(), arrow).Skip(before))["pos"]);
                }
            }
        }

        [Fact]
        public void KeyboardActivityKeepsThePointerOnlyWhenAsked() {
            using (var run = new ProgramRun()) {
                run.Send("snap 300 300 4100 0x10010", "key 500 500 4100 0x10010 keep");
                string arrow = run.Trace()[0]["window"];
                // With keep and the same window, the arrow stays at the snap's 264,264 and does
                // not follow the key at 500,500.
                Assert.Equal("264,264", Of(run.Trace(), arrow).Last()["pos"]);
                run.Send("key 1200 300 4200 0x20010 keep");
                // keep does not hold the arrow across windows: the change to 0x20010 moves it to
                // 1200 − 36, 300 − 36.
                Assert.Equal("1164,264", Of(run.Trace(), arrow).Last()["pos"]);
                run.Send("key 1300 300 4200 0x20010");
                Assert.Equal("1264,264", Of(run.Trace(), arrow).Last()["pos"]);
            }
        }

        [Fact]
        public void GlowBreathesFollowsTheArrowAndEndsAfterEndActivity() {
            using (var run = new ProgramRun()) {
                run.Send("snap 300 300 4100 0x10010");
                List<Call> calls = run.WaitFor(c => ProgramRun.Windows(c).Count == 2);
                string glow = ProgramRun.Windows(calls)[1];
                // More than three distinct alpha values shows that the glow is changing, not just
                // fading in once.
                run.WaitFor(c => Of(c, glow).Select(call => call["alpha"]).Distinct().Count() > 3);
                run.Send("snap 700 300 4100 0x10010", "end");
                calls = run.Trace();
                Assert.Contains(Of(calls, glow), call => call["pos"] == "664,264");
                // Right after end the glow is still shown; the hiding comes later, so it is
                // awaited.
                Assert.DoesNotContain(Of(calls, glow), call => call.Name == "ShowWindow");
                calls = run.WaitFor(c => Of(c, glow).Last().Name == "ShowWindow");
                // A ShowWindow command of 0 is SW_HIDE.
                Assert.Equal("0", Of(calls, glow).Last()["command"]);
            }
        }

        [Fact]
        public void PulseShowsTheHaloBelowTheArrowButNotWhileHidden() {
            using (var run = new ProgramRun()) {
                run.Send("snap 300 300 4100 0x10010", "pulse");
                List<Call> calls = run.WaitFor(c => ProgramRun.Windows(c).Count == 3
                    && Of(c, ProgramRun.Windows(c)[2]).Last().Name == "ShowWindow");
                List<string> windows = ProgramRun.Windows(calls);
                List<Call> halo = Of(calls, windows[2]);
                Call shown = halo.First(call => call.Name == "SetWindowPos");
                // The trace writes window handles in hex and the insert-after handle in decimal;
                // placing the halo after the arrow puts it below the arrow.
                Assert.Equal(Convert.ToInt64(windows[0], 16).ToString(), shown["after"]);
                Assert.Equal("264,264 1", shown["pos"] + " " + shown["shown"]);
                // Redrawn on its timer after the first frame, then hidden.
                Assert.True(halo.Count(call => call.Name == "UpdateLayeredWindow") > 1);
                Assert.Equal("0", halo.Last()["command"]);
                run.Send("hide", "pulse");
                // Together, hide and the second pulse add only one halo call, so the pulse while
                // hidden does not show and redraw the halo.
                Assert.Equal(halo.Count + 1, Of(run.Trace(), windows[2]).Count);
            }
        }

        [Fact]
        public void HideStopsTheGlideAndHidesArrowHaloAndGlow() {
            using (var run = new ProgramRun()) {
                run.Send("snap 300 300 4100 0x10010", "pulse", "move 600 500 4100 0x10010",
                    "hide");
                Assert.Equal("False", run.Ask("visible"));
                List<Call> calls = run.Trace();
                List<string> windows = ProgramRun.Windows(calls);
                // The glow, then the halo.
                foreach (string window in windows.Skip(1)) {
                    Call last = Of(calls, window).Last();
                    Assert.Equal("ShowWindow 0", last.Name + " " + last["command"]);
                }
                // calls was read before the sleep, so an arrow count that stays the same shows
                // that hide stopped the glide toward 564,464.
                Thread.Sleep(300);
                Assert.Equal(Of(calls, windows[0]).Count, Of(run.Trace(), windows[0]).Count);
            }
        }

        [Fact]
        public void AfterDisposeOnlyVisibleAnswers() {
            // This test runs in the test's own process with no message loop, building the display
            // directly on a control whose handle exists.
            using (var ui = new Control()) {
                Assert.NotEqual(IntPtr.Zero, ui.Handle);
                var display = new PointerDisplay(ui);
                display.Dispose();
                Assert.False(display.Visible);
                var point = new Point(300, 300);
                Assert.Throws<ObjectDisposedException>(() => display.Snap(point, 1, IntPtr.Zero));
                Assert.Throws<ObjectDisposedException>(() => display.Move(point, 1, IntPtr.Zero));
                Assert.Throws<ObjectDisposedException>(
                    () => display.KeyboardActivity(point, 1, IntPtr.Zero, true));
                Assert.Throws<ObjectDisposedException>(() => display.EndActivity());
                Assert.Throws<ObjectDisposedException>(() => display.Pulse());
                Assert.Throws<ObjectDisposedException>(() => display.Hide());
                // A second Dispose must not throw.
                display.Dispose();
            }
        }

        [Fact]
        public void On144DpiTheSurfaceGrowsAndIsRebuiltBetweenMonitors() {
            using (var run = new ProgramRun()) {
                run.Send("snap 300 300 4100 0x10010", "snap 2500 300 4100 0x10010",
                    "snap 400 300 4100 0x10010");
                List<Call> calls = run.Trace();
                List<Call> arrow = Of(calls, calls[0]["window"]);
                // At 144 DPI everything scales by 1.5: the offset 36 becomes 54 (2500 − 54 = 2446)
                // and the width 92 becomes 138. Going back to x 400 draws the 96 DPI size again.
                Assert.Equal(new[] { "264,264 92x93", "2446,246 138x140", "364,264 92x93" },
                    arrow.Where(call => call.Name == "UpdateLayeredWindow")
                        .Select(call => call["pos"] + " " + call["size"]));
            }
        }
    }
}
