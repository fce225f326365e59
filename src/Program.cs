/*
 * The program's start. Main creates a hidden control on the UI thread, hands it to PointerDisplay
 * and runs the message loop there, while another thread reads typed commands from standard input,
 * one a line, and makes the matching public call. quit or the end of input disposes the display
 * and ends the loop.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace IndependentInput {
    internal static class Program {
        const string Usage = "usage: snap|move X Y PID HWND | key X Y PID HWND [keep] | end | pulse"
            + " | hide | visible | click PID ROOT CONTROL X Y | quit";

        [STAThread]
        static int Main() {
            var ui = new Control();
            // Reading Handle creates the window handle that PointerDisplay requires.
            if (ui.Handle == IntPtr.Zero) return 1;
            var display = new PointerDisplay(ui);
            var loop = new ApplicationContext();
            var input = new Thread(delegate() {
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit") {
                    Run(display, line.Split(new[] { ' ', '\t' },
                        StringSplitOptions.RemoveEmptyEntries));
                }
                // Mono's Windows Forms on X11 throws when it destroys a bare NativeWindow such as
                // the overlay's glow; the display counts as disposed all the same.
                try { display.Dispose(); }
                catch (Exception e) { Console.WriteLine(e.GetBaseException().Message); }
                ui.BeginInvoke(new MethodInvoker(loop.ExitThread));
            }) { IsBackground = true };
            input.Start();
            Application.Run(loop);
            return 0;
        }

        static void Run(PointerDisplay display, string[] words) {
            long[] n = new long[words.Length];
            for (int i = 1; i < words.Length; i++) {
                if (!TryNumber(words[i], out n[i]) && !(i == 5 && words[i] == "keep")) {
                    Console.WriteLine(Usage);
                    return;
                }
            }
            string command = words.Length == 0 ? "" : words[0];
            try {
                if (command == "snap" && words.Length == 5) {
                    display.Snap(new Point((int)n[1], (int)n[2]), (int)n[3], new IntPtr(n[4]));
                } else if (command == "move" && words.Length == 5) {
                    display.Move(new Point((int)n[1], (int)n[2]), (int)n[3], new IntPtr(n[4]));
                } else if (command == "key" && (words.Length == 5
                    || words.Length == 6 && words[5] == "keep")) {
                    display.KeyboardActivity(new Point((int)n[1], (int)n[2]), (int)n[3],
                        new IntPtr(n[4]), words.Length == 6);
                } else if (command == "end" && words.Length == 1) {
                    display.EndActivity();
                } else if (command == "pulse" && words.Length == 1) {
                    display.Pulse();
                } else if (command == "hide" && words.Length == 1) {
                    display.Hide();
                } else if (command == "visible" && words.Length == 1) {
                    Console.WriteLine(display.Visible);
                } else if (command == "click" && words.Length == 6) {
                    AccessibleTextTarget.GuardClick((int)n[1], new IntPtr(n[2]), new IntPtr(n[3]),
                        new Point((int)n[4], (int)n[5]));
                    Console.WriteLine("allowed");
                } else {
                    Console.WriteLine(Usage);
                }
            } catch (Exception e) {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Reads a decimal number or a 0x hex one.
        /// </summary>
        static bool TryNumber(string word, out long value) {
            if (word.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) {
                return long.TryParse(word.Substring(2), NumberStyles.AllowHexSpecifier,
                    CultureInfo.InvariantCulture, out value);
            }
            return long.TryParse(word, NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out value);
        }
    }
}
