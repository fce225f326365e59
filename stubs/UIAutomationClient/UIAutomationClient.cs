/*
 * Stand-in for UI Automation's UIAutomationClient assembly, for running IndependentInput under
 * Mono on Linux: only the members that the program calls. The elements of other programs come
 * from the desktop file named by INDEPENDENTINPUT_DESKTOP, read at each FromPoint, in lines
 * "element ID PARENT PID TYPE LEFT TOP RIGHT BOTTOM HWND [password]". An element keeps the
 * properties that the cache request active on its thread named when it was fetched.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace System.Windows.Automation {
    public class Condition {
        internal Condition() { }
    }

    public static class Automation {
        public static readonly Condition RawViewCondition = new Condition();
    }

    public sealed class CacheRequest {
        [ThreadStatic] static Stack<CacheRequest> active;
        internal readonly HashSet<AutomationProperty> Properties = new HashSet<AutomationProperty>();

        public Condition TreeFilter { get; set; }
        public TreeScope TreeScope { get; set; }

        public void Add(AutomationProperty property) { Properties.Add(property); }

        /// <summary>
        /// Makes this request the thread's current one until the returned object is disposed.
        /// </summary>
        public IDisposable Activate() {
            if (active == null) active = new Stack<CacheRequest>();
            active.Push(this);
            return new Deactivation();
        }

        internal static CacheRequest Current {
            get { return active == null || active.Count == 0 ? null : active.Peek(); }
        }

        sealed class Deactivation : IDisposable {
            bool done;
            public void Dispose() {
                if (!done) active.Pop();
                done = true;
            }
        }
    }

    public sealed class AutomationElement {
        public static readonly AutomationProperty ProcessIdProperty = new AutomationProperty();
        public static readonly AutomationProperty NativeWindowHandleProperty = new AutomationProperty();
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty();
        public static readonly AutomationProperty BoundingRectangleProperty = new AutomationProperty();
        public static readonly AutomationProperty IsPasswordProperty = new AutomationProperty();

        /// <summary>
        /// One "element" line of the desktop file, split into words, and the file's lines it
        /// came from, so that the parent is found in the same version of the desktop.
        /// </summary>
        readonly string[] words;
        readonly List<string[]> desktop;
        readonly HashSet<AutomationProperty> cached;

        AutomationElement(string[] words, List<string[]> desktop, CacheRequest request) {
            this.words = words;
            this.desktop = desktop;
            cached = request == null ? null : new HashSet<AutomationProperty>(request.Properties);
        }

        public AutomationElementInformation Cached {
            get { return new AutomationElementInformation(this); }
        }

        /// <summary>
        /// The deepest element that contains the point: the last listed at the top that contains
        /// it, then the last listed of its children that does, and so on.
        /// </summary>
        public static AutomationElement FromPoint(Point pt) {
            string path = Environment.GetEnvironmentVariable("INDEPENDENTINPUT_DESKTOP");
            var desktop = new List<string[]>();
            if (path != null && File.Exists(path)) {
                foreach (string line in File.ReadAllLines(path)) {
                    string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length >= 10 && words[0] == "element") desktop.Add(words);
                }
            }
            string[] found = null;
            for (bool deeper = true; deeper;) {
                deeper = false;
                for (int i = desktop.Count - 1; i >= 0; i--) {
                    string[] words = desktop[i];
                    if (words[2] == (found == null ? "0" : found[1]) && words != found
                        && Bounds(words).Contains(pt)) {
                        found = words;
                        deeper = true;
                        break;
                    }
                }
            }
            return found == null ? null : new AutomationElement(found, desktop, CacheRequest.Current);
        }

        /// <summary>
        /// Two elements are the same when they stand for the same element line (the same ID).
        /// </summary>
        public static bool operator ==(AutomationElement left, AutomationElement right) {
            if ((object)left == null || (object)right == null) return (object)left == (object)right;
            return left.words[1] == right.words[1];
        }

        public static bool operator !=(AutomationElement left, AutomationElement right) {
            return !(left == right);
        }

        internal AutomationElement Parent(CacheRequest request) {
            foreach (string[] words in desktop) {
                if (words[1] == this.words[2] && this.words[2] != "0") {
                    return new AutomationElement(words, desktop, request);
                }
            }
            return null;
        }

        static Rect Bounds(string[] words) {
            double left = Number(words[5]), top = Number(words[6]);
            return new Rect(left, top, Number(words[7]) - left, Number(words[8]) - top);
        }

        static long Number(string word) {
            if (word.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) {
                return long.Parse(word.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            }
            return long.Parse(word, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Each property reads what was cached when the element was fetched, and throws as UI
        /// Automation does when the cache request did not name it.
        /// </summary>
        public struct AutomationElementInformation {
            readonly AutomationElement element;

            internal AutomationElementInformation(AutomationElement element) { this.element = element; }

            public int ProcessId { get { return (int)Number(Word(ProcessIdProperty, 3)); } }
            public int NativeWindowHandle { get { return (int)Number(Word(NativeWindowHandleProperty, 9)); } }
            public ControlType ControlType { get { return ControlType.Named(Word(ControlTypeProperty, 4)); } }
            public Rect BoundingRectangle {
                get { Word(BoundingRectangleProperty, 5); return Bounds(element.words); }
            }
            public bool IsPassword {
                get { Word(IsPasswordProperty, 0); return element.words.Length > 10 && element.words[10] == "password"; }
            }

            string Word(AutomationProperty property, int index) {
                if (element.cached == null || !element.cached.Contains(property)) {
                    throw new InvalidOperationException("The requested property is not in the cache.");
                }
                return element.words[index];
            }
        }
    }

    public sealed class TreeWalker {
        public static readonly TreeWalker RawViewWalker = new TreeWalker();

        TreeWalker() { }

        public AutomationElement GetParent(AutomationElement element, CacheRequest request) {
            return element.Parent(request);
        }
    }
}
