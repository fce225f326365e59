/*
 * Runs the program as the README's start does, on the sample desktop in stubs/, and reads what
 * the Windows desktop stand-in records: its trace, one line a call ("Call window=0x... key=value
 * ..."), and the latest picture of each window.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace IndependentInput.Tests {
    sealed class ProgramRun : IDisposable {
        /// <summary>
        /// These machines are noisy: every wait allows this long before it fails.
        /// </summary>
        const int PatienceMs = 30000;
        readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly BlockingCollection<string> output = new BlockingCollection<string>();
        readonly Process process;

        public ProgramRun() {
            Directory.CreateDirectory(folder);
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            var start = new ProcessStartInfo("mono", "IndependentInput.exe") {
                WorkingDirectory = bin, UseShellExecute = false, RedirectStandardInput = true,
                RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            start.EnvironmentVariables["INDEPENDENTINPUT_DESKTOP"] =
                Path.Combine(bin, "..", "stubs", "desktop.txt");
            start.EnvironmentVariables["INDEPENDENTINPUT_TRACE"] = Path.Combine(folder, "trace");
            start.EnvironmentVariables["INDEPENDENTINPUT_PICTURES"] = folder;
            // Mono writes the messages in UTF-8 only when the locale says so.
            start.EnvironmentVariables["LANG"] = "C.UTF-8";
            process = Process.Start(start);
            process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) {
                if (e.Data != null) output.Add(e.Data);
            };
            process.BeginOutputReadLine();
        }

        /// <summary>
        /// Types a command and returns the line that it prints.
        /// </summary>
        public string Ask(string command) {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
            string line;
            Assert.True(output.TryTake(out line, PatienceMs), "no answer to " + command);
            return line;
        }

        /// <summary>
        /// Types commands that print nothing, and returns once the program has run them all.
        /// </summary>
        public void Send(params string[] commands) {
            foreach (string command in commands) process.StandardInput.WriteLine(command);
            Ask("visible");
        }

        public int Quit() {
            process.StandardInput.WriteLine("quit");
            process.StandardInput.Flush();
            Assert.True(process.WaitForExit(PatienceMs), "the program did not end");
            return process.ExitCode;
        }

        /// <summary>
        /// The calls traced so far; a line still being written is left out.
        /// </summary>
        public List<Call> Trace() {
            string path = Path.Combine(folder, "trace");
            if (!File.Exists(path)) return new List<Call>();
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite))
            using (var reader = new StreamReader(stream)) {
                string[] lines = reader.ReadToEnd().Split('\n');
                return lines.Take(lines.Length - 1).Select(line => new Call(line)).ToList();
            }
        }

        /// <summary>
        /// Waits until the trace shows the outcome, and returns it.
        /// </summary>
        public List<Call> WaitFor(Func<List<Call>, bool> outcome) {
            var watch = Stopwatch.StartNew();
            while (true) {
                List<Call> calls = Trace();
                if (outcome(calls)) return calls;
                Assert.True(watch.ElapsedMilliseconds < PatienceMs, "the trace never showed it");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// The windows in the order of their first call: the arrow, the glow, then the halo.
        /// </summary>
        public static List<string> Windows(List<Call> calls) {
            return calls.Select(call => call["window"]).Distinct().ToList();
        }

        /// <summary>
        /// The alpha of a pixel in the window's latest picture, a PAM image of RGBA tuples.
        /// </summary>
        public int PictureAlpha(string window, int x, int y) {
            byte[] picture = File.ReadAllBytes(Path.Combine(folder, "window-" + window + ".pam"));
            string header = Encoding.ASCII.GetString(picture, 0, 100);
            int start = header.IndexOf("ENDHDR\n", StringComparison.Ordinal) + 7;
            int width = int.Parse(header.Split('\n').First(line => line.StartsWith("WIDTH "))
                .Substring(6));
            return picture[start + (y * width + x) * 4 + 3];
        }

        public void Dispose() {
            if (!process.HasExited) process.Kill();
            process.Dispose();
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// One traced call: its name, then its key=value words.
    /// </summary>
    sealed class Call {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public Call(string line) {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Name = words[0];
            foreach (string word in words.Skip(1)) {
                int equals = word.IndexOf('=');
                values[word.Substring(0, equals)] = word.Substring(equals + 1);
            }
        }

        public string Name { get; private set; }

        public string this[string key] { get { return values[key]; } }
    }
}
