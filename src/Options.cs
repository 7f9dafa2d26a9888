/*
 * Turns the argument array into an Options object in one left-to-right pass. A switch that takes a
 * value reads the next argument and steps over it. Unknown arguments are ignored.
 */
using System;

namespace Tidr {
    public class Options {
        public string DataDir;
        public string Screenshot;
        public string Report;
        public string SelfTest;
        public string ScreenshotDialog;
        public int Scale = 1;
        /// <summary>
        /// Stays -1 unless --range supplies a value.
        /// </summary>
        public int Range = -1;
        public bool ScreenshotResult, ScreenshotBackups, ScreenshotMenu, NoPrompts, Demo;
        public static Options Parse(string[] args) {
            Options o = new Options();
            for (int i = 0; i < args.Length; i++) {
                // This is null when the switch is the last argument. A string option then stays
                // null, but int.Parse on null throws.
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i]) {
                    case "--data-dir": o.DataDir = next; i++; break;
                    // Taking a screenshot also turns prompts off.
                    case "--screenshot": o.Screenshot = next; o.NoPrompts = true; i++; break;
                    case "--result": o.ScreenshotResult = true; break;
                    case "--backups": o.ScreenshotBackups = true; break;
                    case "--menu": o.ScreenshotMenu = true; break;
                    case "--dialog": o.ScreenshotDialog = next; i++; break;
                    // A non-numeric value makes Parse throw FormatException.
                    case "--scale": o.Scale = int.Parse(next); i++; break;
                    case "--demo": o.Demo = true; break;
                    case "--range": o.Range = int.Parse(next); i++; break;
                    case "--report": o.Report = next; i++; break;
                    case "--selftest": o.SelfTest = next; i++; break;
                }
            }
            return o;
        }
    }
}
