/*
 * Drives the add-ons through a scripted Run and checks the text it records: the add-on listing,
 * the raised area cap, the FPS window's rate, colour, hotkey, dragging and rebinding, and the
 * clock label. Each test feeds input steps to Lines and searches the text it returns. Persistence
 * tests unload one Run and start a second on the same folder.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class SmallAddOnsTests
    {
        [Fact]
        public void EachAddOnIsListedWithItsNameAndDescription()
        {
            using var run = new Run();
            string listing = run.output.ToString();
            Assert.Contains("mod: 25格区域 - 可以解锁全部25个区域", listing);
            Assert.Contains("mod: FPS Display - Let's you see the FPS", listing);
            Assert.Contains("mod: 简单时钟 - 在屏幕右上角显示当前时间", listing);
        }

        [Fact]
        public void AreasExtensionRaisesTheCapTo36()
        {
            using var run = new Run();
            Assert.Contains("the city may unlock 36", run.Lines("wait 1"));
        }

        // The average of the frame rates over each half second, one decimal; green at 30 or more,
        // yellow above 10, red at 10 or less.
        [Theory]
        [InlineData("dt=0.0166666667", "60.0 FPS", "RGBA(0.000, 1.000, 0.000, 1.000)")]
        [InlineData("dt=0.05", "20.0 FPS", "RGBA(1.000, 0.920, 0.016, 1.000)")]
        [InlineData("dt=0.1", "10.0 FPS", "RGBA(1.000, 0.000, 0.000, 1.000)")]
        [InlineData("dt=0.2", "5.0 FPS", "RGBA(1.000, 0.000, 0.000, 1.000)")]
        public void FpsWindowShowsTheRateInItsColour(string dt, string text, string colour)
        {
            using var run = new Run();
            // The rate is 1/dt: 0.05 gives 20.0, which is yellow, while 0.1 gives exactly 10.0,
            // which is already red.
            string screen = run.Lines(dt, "wait 70");
            Assert.Contains("label: \"" + text + "\" " + colour + " at (1045.3, 10.0)", screen);
            Assert.Contains("tooltip \"Press F8 to hide.\"", screen);
        }

        [Fact]
        public void FpsHotkeyHidesTheWindowAndTheNextRunStartsHidden()
        {
            string folder;
            using (var run = new Run())
            {
                folder = run.folder;
                // Each F8 toggles the window: hidden, then shown, then hidden again.
                Assert.DoesNotContain("FPS\"", run.Lines("wait 40", "F8", "wait 1"));
                Assert.Contains("FPS\"", run.Lines("F8", "wait 1"));
                Assert.DoesNotContain("FPS\"", run.Lines("F8", "wait 1"));
                run.Unload();
            }
            // The second Run reuses the first one's folder, so the hidden state left at unload is
            // expected to carry over.
            using (var next = new Run(folder))
                Assert.DoesNotContain("FPS\"", next.Lines("wait 40"));
        }

        [Fact]
        public void FpsWindowIsDraggedAndTheNextRunStartsWhereItWasLeft()
        {
            string folder;
            using (var run = new Run())
            {
                folder = run.folder;
                // Pressing at (1080,20) grabs the window drawn at (1045.3,10.0), and moving by
                // (-300,-200) leaves it at (745.3,210.0).
                Assert.Contains("\"60.0 FPS\" RGBA(0.000, 1.000, 0.000, 1.000) at (745.3, 210.0)",
                    run.Lines("wait 40", "at=1080,20 mouse0", "mouse0 mx=-300 my=-200", "wait 1"));
                run.Unload();
            }
            using (var next = new Run(folder))
                Assert.Contains("FPS\" RGBA(0.000, 1.000, 0.000, 1.000) at (745.3, 210.0)", next.Lines("wait 40"));
        }

        [Fact]
        public void FpsHotkeyIsReboundFromTheKeyBindingOptions()
        {
            using var run = new Run();
            Assert.Contains("ui: Input Input \"F8\"", run.Lines("wait 1"));
            Assert.Contains("ui: Input Input \"Press any Key\"", run.Lines("click=F8"));
            Assert.Contains("ui: Input Input \"F9\"", run.Lines("F9", "wait 40"));
            Assert.DoesNotContain("FPS\"", run.Lines("F9", "wait 1"));
            // After the rebind, F8 no longer toggles, so F8 then F9 counts as one toggle and the
            // window shows again.
            Assert.Contains("FPS\"", run.Lines("F8", "F9", "wait 1"));
        }

        [Fact]
        public void EscapeOrAClickElsewhereEndsTheRebindingAndKeepsTheKey()
        {
            using var run = new Run();
            run.Lines("wait 1", "click=F8");
            Assert.Contains("ui: Input Input \"F8\"", run.Lines("Escape", "wait 1"));
            run.Lines("click=Input");
            // Clicking the field starts rebinding again, and clicking elsewhere ends it without a
            // change; the later F9 is no longer captured.
            Assert.Contains("ui: Input Input \"F8\"", run.Lines("click=Pause", "wait 1"));
            Assert.Contains("ui: Input Input \"F8\"", run.Lines("F9", "wait 1"));
        }

        [Fact]
        public void ClockShowsTheTimeAtTheTopRightUntilUnload()
        {
            using var run = new Run();
            string before = DateTime.Now.ToString("HH:mm:ss");
            Match m = Regex.Match(run.Lines("wait 1"), "label: \"(\\d\\d:\\d\\d:\\d\\d)\" RGBA\\([^)]*\\) at \\((\\d+\\.\\d), 0\\.0\\)");
            Assert.True(m.Success);
            // The label is read after before is taken, so its time must be equal or one higher in
            // the first differing character, such as 12:00:05 against 12:00:04.
            Assert.InRange(string.CompareOrdinal(m.Groups[1].Value, before), 0, 1);
            // The expected x is 1920 minus (8 characters × 13 × 0.6 + 4), which is 1920 − 66.4 =
            // 1853.6.
            Assert.Equal(1920 - (8 * 13 * 0.6 + 4), double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), 1);
            // The text returned by Unload must no longer contain a clock label.
            Assert.DoesNotMatch("label: \"\\d\\d:\\d\\d:\\d\\d\"", run.Unload());
        }
    }
}
