/*
 * The click guard, typed into the program as `click PID ROOT CONTROL X Y` on the sample
 * desktop: 0x10010 is a browser window of process 4100 (a listed class) with its page 0x10012,
 * 0x20010 a Notepad window of 4200, and 0x30010 a window of 4300 over the browser's lower right.
 */
using System.Linq;
using Xunit;

namespace IndependentInput.Tests {
    public class ClickGuardTests {
        const string Editor =
            "此位置是应用内输入框。独立点击已拦截，避免更改你的键盘焦点。请使用应用支持的定向编辑功能。";
        const string Unclear =
            "无法安全区分这里是输入框还是普通控件。请确认目标窗口未被遮挡，并重新观察。没有发送点击。";

        [Fact]
        public void ClicksPassOnlyOnActionControlsAndUnlistedWindows() {
            string[][] clicks = {
                new[] { "click 4200 0x20010 0x20010 1100 200", "allowed" },  // unlisted class
                new[] { "click 4100 0x10010 0x10012 550 170", "allowed" },   // Button
                new[] { "click 4100 0x10010 0x10012 200 170", Editor },      // Edit
                new[] { "click 4100 0x10010 0x10012 200 210", Editor },      // password field
                new[] { "click 4100 0x10010 0x10012 380 270", Unclear },     // ComboBox
                new[] { "click 4100 0x10010 0x10012 200 330", Unclear },     // Text up to the root
                new[] { "click 4100 0x10010 0x10012 750 550", Unclear },     // covered by 4300
                new[] { "click 4100 0x10010 0x10012 600 415", Unclear },     // 4300's tooltip
                new[] { "click 4200 0x10010 0x10012 1100 200", Unclear },    // root is another
                new[] { "click 4100 0x10010 0x99 200 170", "无法核对点击所属窗口。没有发送点击。" },
            };
            using (var run = new ProgramRun()) {
                Assert.Equal(clicks.Select(click => click[0] + " → " + click[1]),
                    clicks.Select(click => click[0] + " → " + run.Ask(click[0])).ToList());
            }
        }
    }
}
