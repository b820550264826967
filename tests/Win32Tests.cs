using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using XnaUtils;
using Xunit;

namespace Tests
{
    // The X display, for the tests that drive the program as a user does (no type of Server.exe here:
    // the program's own domain loads this assembly too).
    public static class Display
    {
        // xdotool on the display, and what it printed; one still running after 30 s (a --sync whose
        // state never comes) is ended, so that the test goes on rather than the run waiting for ever
        public static string Xdotool(string p_args)
        {
            using (Process p = Process.Start(new ProcessStartInfo("xdotool", p_args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                var output = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(30000))
                    p.Kill();
                return output.Result.Trim();
            }
        }

        // the program's windows on the display
        public static string[] Windows()
        {
            return Xdotool("search --onlyvisible --name ^SphereBrowser$").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    // Presses keys on the X display, so nothing else runs meanwhile.
    [CollectionDefinition("X input", DisableParallelization = true)]
    public class XInputCollection
    {
    }

    // The Windows API stand-in of stubs/win32, reached through NativeMethods' P/Invokes.
    [Collection("X input")]
    public class Win32Tests
    {
        [Fact]
        public void TotalMemoryIsTheMachinesMemory()
        {
            string memTotalKb = Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemTotal:\s+(\d+) kB").Groups[1].Value;
            ulong expected = ulong.Parse(memTotalKb) * 1024;
            ulong total = NativeMethods.GetTotalMemory();
            // sysinfo and /proc/meminfo round to whole pages and kB
            Assert.InRange((double)total, expected * 0.999, expected * 1.001);
        }

        [Fact]
        public void PerformanceCounterAdvancesWithTime()
        {
            long frequency = 0, start = 0, end = 0;
            Assert.True(NativeMethods.QueryPerformanceFrequency(ref frequency));
            NativeMethods.QueryPerformanceCounter(ref start);
            System.Threading.Thread.Sleep(50);
            NativeMethods.QueryPerformanceCounter(ref end);
            Assert.InRange((end - start) / (double)frequency, 0.045, 1.0);
        }

        [Fact]
        public void KeyAndMouseButtonStateComeFromTheXServer()
        {
            Assert.False(NativeMethods.IsKeyDown(Keys.ControlKey));
            Display.Xdotool("keydown ctrl keydown F9 mousedown 3");
            try
            {
                Assert.True(NativeMethods.IsKeyDown(Keys.ControlKey));
                Assert.True(NativeMethods.IsKeyDown(Keys.F9));
                Assert.NotEqual(0, NativeMethods.GetAsyncKeyState(2));
                Assert.False(NativeMethods.IsKeyDown(Keys.ShiftKey));
                Assert.Equal(0, NativeMethods.GetAsyncKeyState(1));
            }
            finally
            {
                Display.Xdotool("mouseup 3 keyup F9 keyup ctrl");
            }
            Assert.False(NativeMethods.IsKeyDown(Keys.ControlKey));
            Assert.Equal(0, NativeMethods.GetAsyncKeyState(2));
        }
    }
}
