/*
 * Decides whether a click at a screen point inside another process's window may be sent, and
 * throws to block it. GuardClick first filters by window class, so a target is inspected only when
 * its control or root window has one of the listed classes. ClassifyPoint then confirms that the
 * point still belongs to the expected root, runs the UI Automation walk on a pool thread under a
 * timeout, and rechecks the root afterwards. InspectAutomationHit climbs from the element at the
 * point through its ancestors to the root window and reports Editor, OtherControl or Unknown. Of
 * the three results, only OtherControl lets an inspected click through.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IndependentInput {
internal static class AccessibleTextTarget {
    private enum HitKind { Unknown, Editor, OtherControl }
    /// <summary>
    /// Flag passed to GetAncestor; every window check compares the result against the root handle
    /// the caller supplied.
    /// </summary>
    private const uint RootAncestor = 2;
    /// <summary>
    /// Longest wait for the automation walk, in milliseconds; past it the point counts as Unknown
    /// and the click is blocked.
    /// </summary>
    private const int HitTestTimeoutMs = 850;
    /// <summary>
    /// Caps the ancestor walk so a very deep or looping tree still ends, with Unknown.
    /// </summary>
    private const int MaxAncestorDepth = 32;
    /// <summary>
    /// 0 when idle and 1 while a walk runs. ClassifyPoint sets it, and only the task's finally
    /// clears it, so a walk still stuck after the timeout keeps later clicks blocked as Unknown
    /// until it returns.
    /// </summary>
    private static int inspectionInProgress;

    [DllImport("user32.dll")]
    private static extern IntPtr WindowFromPhysicalPoint(Point screen);
    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int length);

    /// <summary>
    /// Returns normally to allow the click and throws InvalidOperationException, with a message for
    /// the user, to block it. When control has a listed class, root is not checked; when it does
    /// not, inspection still happens if root differs from control and has a listed class.
    /// </summary>
    internal static void GuardClick(int pid, IntPtr root, IntPtr control, Point screen) {
        // Only managed surfaces are inspected; other windows are not guarded here.
        if (!IsManagedSurface(control)) {
            if (root == control || !IsManagedSurface(root)) return;
        }
        HitKind placed = ClassifyPoint(pid, root, screen);
        if (placed == HitKind.Editor) throw new InvalidOperationException(
            "此位置是应用内输入框。独立点击已拦截，避免更改你的键盘焦点。请使用应用支持的定向编辑功能。");
        // Unknown covers every doubtful case: a moved or covered window, a busy or timed-out walk,
        // an exception, or an element that is neither an editor nor an action control.
        if (placed == HitKind.Unknown) throw new InvalidOperationException(
            "无法安全区分这里是输入框还是普通控件。请确认目标窗口未被遮挡，并重新观察。没有发送点击。");
    }

    private static HitKind ClassifyPoint(int pid, IntPtr root, Point screen) {
        // Bound the call, and never stack expensive walks behind a stalled/hung
        // client.
        if (GetAncestor(WindowFromPhysicalPoint(screen), RootAncestor) != root) return HitKind.Unknown;
        // Claims the single inspection slot; if another walk is still running, even one abandoned
        // after a timeout, this click is blocked instead of queuing a second walk.
        if (Interlocked.CompareExchange(ref inspectionInProgress, 1, 0) != 0) return HitKind.Unknown;
        // Runs on a pool thread so the caller can stop waiting; exceptions inside become Unknown,
        // and the slot is freed however the walk ends.
        Task<HitKind> task = Task.Factory.StartNew(delegate {
            try { return InspectAutomationHit(pid, root, screen); }
            catch (Exception) { return HitKind.Unknown; }
            finally { Interlocked.Exchange(ref inspectionInProgress, 0); }
        }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
        // On timeout the task keeps running in the background and its result is dropped.
        if (!task.Wait(HitTestTimeoutMs)) return HitKind.Unknown;
        // Observe the target after inspection too.
        if (GetAncestor(WindowFromPhysicalPoint(screen), RootAncestor) != root) return HitKind.Unknown;
        // The delegate catches everything, so Result returns the walk's verdict without throwing.
        return task.Result;
    }

    /// <summary>
    /// Worked case: an Edit whose parent pane has no window handle and whose grandparent is the
    /// root window gives Editor at depth 0, passes the pane, and returns Editor when the root
    /// handle is reached. A plain Text element under the same root leaves observed at Unknown, and
    /// that is returned.
    /// </summary>
    private static HitKind InspectAutomationHit(int pid, IntPtr root, Point screen) {
        System.Windows.Point point = new System.Windows.Point(screen.X, screen.Y);
        // The raw view with element scope caches just these five properties on each element
        // fetched while the request is active, so the walk reads element.Cached instead of querying
        // the target process per property.
        System.Windows.Automation.CacheRequest cache = new System.Windows.Automation.CacheRequest {
            TreeFilter = System.Windows.Automation.Automation.RawViewCondition,
            TreeScope = System.Windows.Automation.TreeScope.Element };
        cache.Add(System.Windows.Automation.AutomationElement.ProcessIdProperty);
        cache.Add(System.Windows.Automation.AutomationElement.NativeWindowHandleProperty);
        cache.Add(System.Windows.Automation.AutomationElement.ControlTypeProperty);
        cache.Add(System.Windows.Automation.AutomationElement.BoundingRectangleProperty);
        cache.Add(System.Windows.Automation.AutomationElement.IsPasswordProperty);
        using (cache.Activate()) {
            // Must run inside the using block so that the returned element carries the cached
            // properties.
            System.Windows.Automation.AutomationElement element = System.Windows.Automation.AutomationElement.FromPoint(point);
            HitKind observed = HitKind.Unknown;
            for (int depth = 0; element != null && depth < MaxAncestorDepth; depth++) {
                System.Windows.Automation.AutomationElement.AutomationElementInformation info = element.Cached;
                // An element from another process means something else covers the point, so the
                // walk stops with Unknown.
                if (info.ProcessId != pid) break;
                // Editor overrides an earlier OtherControl, so a button nested inside an edit
                // still blocks; once Editor is set, the other branches cannot change it.
                if (IsTextControl(info.ControlType) || info.IsPassword) observed = HitKind.Editor;
                else if (info.ControlType == System.Windows.Automation.ControlType.ComboBox && observed != HitKind.Editor) {
                    // An editable combo box may be represented by a button over a
                    // child Edit. Without the Edit we must not authorize a click.
                    return HitKind.Unknown;
                }
                else if (observed == HitKind.Unknown && info.BoundingRectangle.Contains(point) && IsActionControl(info.ControlType)) observed = HitKind.OtherControl;
                // Elements without their own window (handle 0) are passed through without this
                // check.
                if (info.NativeWindowHandle != 0) {
                    IntPtr window = new IntPtr(info.NativeWindowHandle);
                    // Reaching the root ends the walk with whatever was seen; if nothing
                    // qualified, the result is Unknown.
                    if (window == root) return observed;
                    // A window that does not belong to the root ends the walk.
                    if (GetAncestor(window, RootAncestor) != root) break;
                }
                // Passing the cache keeps the parent's properties cached for the next pass.
                element = System.Windows.Automation.TreeWalker.RawViewWalker.GetParent(element, cache);
            }
            return HitKind.Unknown;
        }
    }
    private static bool IsTextControl(System.Windows.Automation.ControlType type) {
        // Deliberately Edit-only.
        return type == System.Windows.Automation.ControlType.Edit;
    }
    /// <summary>
    /// An element of one of these types that contains the point counts as a safe target, but only
    /// if no editor was seen lower in the walk.
    /// </summary>
    private static bool IsActionControl(System.Windows.Automation.ControlType type) {
        return type == System.Windows.Automation.ControlType.Button ||
               type == System.Windows.Automation.ControlType.CheckBox ||
               type == System.Windows.Automation.ControlType.RadioButton ||
               type == System.Windows.Automation.ControlType.Hyperlink ||
               type == System.Windows.Automation.ControlType.TabItem ||
               type == System.Windows.Automation.ControlType.MenuItem ||
               type == System.Windows.Automation.ControlType.ListItem ||
               type == System.Windows.Automation.ControlType.TreeItem ||
               type == System.Windows.Automation.ControlType.Slider ||
               type == System.Windows.Automation.ControlType.ScrollBar ||
               type == System.Windows.Automation.ControlType.Thumb;
    }
    /// <summary>
    /// Matches class names by prefix or by exact name, ignoring case. If GetClassName returns zero,
    /// for example for a handle that no longer exists, the click is blocked rather than let through
    /// unguarded.
    /// </summary>
    private static bool IsManagedSurface(IntPtr hwnd) {
        // 128 characters fits every listed name; a longer class name is cut short, which can still
        // match the prefix entries.
        StringBuilder name = new StringBuilder(128);
        if (GetClassName(hwnd, name, name.Capacity) == 0) throw new InvalidOperationException(
            "无法核对点击所属窗口。没有发送点击。");
        string className = name.ToString();
        return className.StartsWith("Chrome_", StringComparison.OrdinalIgnoreCase) ||
               className.StartsWith("HwndWrapper[", StringComparison.OrdinalIgnoreCase) ||
               className.Equals("ApplicationFrameWindow", StringComparison.OrdinalIgnoreCase) ||
               className.Equals("Windows.UI.Core.CoreWindow", StringComparison.OrdinalIgnoreCase) ||
               className.Equals("WinUIDesktopWin32WindowClass", StringComparison.OrdinalIgnoreCase) ||
               className.Equals("Microsoft.UI.Content.DesktopChildSiteBridge",
                              StringComparison.OrdinalIgnoreCase) ||
               className.Equals("Windows.UI.Composition.DesktopWindowContentBridge",
                              StringComparison.OrdinalIgnoreCase) ||
               className.Equals("Internet Explorer_Server", StringComparison.OrdinalIgnoreCase);
    }
}
} // namespace IndependentInput
