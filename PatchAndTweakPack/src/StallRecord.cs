using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;

namespace ValuablesPatchpack
{
    // Records what was on screen and in the log when the game stopped answering, so the
    // next freeze can be explained rather than guessed at.
    //
    // The saved logs tell two cases apart: where the newest line never reached
    // LogOutput.log, the game stopped inside the log write, and the stack in the saved
    // dump says where; otherwise it stopped in game or mod code after it.
    //
    // A hung process cannot watch itself, so this watches from a thread of its own.
    internal sealed class StallRecord : MonoBehaviour
    {
        /// <summary>
        /// The number of newest log lines held for the report.
        /// </summary>
        private const int Kept = 30;

        // How much of each log is copied in: enough for the newest lines, and nowhere
        // near the logs themselves, which grow to megabytes over a long session.
        private const int TailBytes = 4096;

        /// <summary>
        /// The dump type flag passed to MiniDumpWriteDump.
        /// </summary>
        private const uint ThreadInfoDump = 0x00001000;
        /// <summary>
        /// The bit of ConsoleSelection.Flags that Selecting tests.
        /// </summary>
        private const uint SelectionInProgress = 0x0001;
        private const string ReportName = "patchandtweakpack-stall.txt";
        private const string DumpName = "patchandtweakpack-stall.dmp";

        private static ConfigEntry<bool> _enabled;
        // Each player's own setting, not the host's.
        private static ConfigEntry<int> _seconds;
        private static Action<string> _log;
        private static string _unityLog;
        /// <summary>
        /// The tick count of the newest frame. Update writes it and the watcher reads it, both
        /// through Volatile, so the watcher sees a fresh value.
        /// </summary>
        private static int _frame;
        private static volatile bool _inRoom;
        private static string _level = "none";

        // Copied on the main thread, because Unity's own accessors may not be read
        // from the one the watching runs on.
        private static volatile bool _background = true;
        private static volatile bool _focused = true;
        private float _next;

        internal static void Apply(GameObject host, Action<string> log)
        {
            _log = log;
            _enabled = ModuleSettings.File.Bind("Stall record", "Enabled", true,
                "If the game freezes in a lobby or level, save a report to the BepInEx folder so the cause can be found. It changes nothing in the game. Each player sets their own.");
            _seconds = ModuleSettings.File.Bind("Stall record", "Seconds before recording", StallRecordPolicy.DefaultSeconds,
                new ConfigDescription("How long the game must be frozen before the report is saved. Each player sets their own.",
                    new AcceptableValueRange<int>(StallRecordPolicy.FewestSeconds, StallRecordPolicy.MostSeconds)));

            // Unity's own log, whose end goes into the report.
            _unityLog = Application.consoleLogPath;
            // Seeded now so that the time before the first Update is not counted as a freeze.
            _frame = Environment.TickCount;

            // Listens before the watcher starts, so the ring already holds lines by the first
            // report.
            BepInEx.Logging.Logger.Listeners.Add(Lines);

            host.AddComponent<StallRecord>();
            // A background thread does not keep the process alive when the game exits.
            new Thread(Watch) { IsBackground = true, Name = "patchandtweakpack stall record" }.Start();
        }

        private void Update()
        {
            // TickCount wraps after about 24.9 days. Subtracting two readings still gives the
            // right gap across the wrap.
            Volatile.Write(ref _frame, Environment.TickCount);
            _inRoom = PhotonNetwork.InRoom;
            _background = Application.runInBackground;

            // The level only needs to be roughly current, so it is refreshed once a
            // second rather than on every frame.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;

            RunManager runs = RunManager.instance;
            _level = runs != null && runs.levelCurrent != null ? runs.levelCurrent.name : "none";
        }

        private void OnApplicationFocus(bool focused)
        {
            _focused = focused;
        }

        private void OnApplicationQuit()
        {
            // Shutting down stops frames, and clearing this keeps that from being recorded as a
            // freeze.
            _inRoom = false;
        }

        [DllImport("kernel32.dll")]
        private static extern bool GetConsoleSelectionInfo(out ConsoleSelection selection);

        /// <summary>
        /// Laid out to match the Windows CONSOLE_SELECTION_INFO: a flags word, an anchor COORD and
        /// a SMALL_RECT.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ConsoleSelection
        {
            public uint Flags;
            public short AnchorX;
            public short AnchorY;
            public short Left;
            public short Top;
            public short Right;
            public short Bottom;
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentProcessId();

        [DllImport("dbghelp.dll", SetLastError = true)]
        private static extern bool MiniDumpWriteDump(IntPtr process, uint processId, IntPtr file,
            uint type, IntPtr exception, IntPtr user, IntPtr callback);

        private static readonly LastLines Lines = new LastLines();

        private sealed class LastLines : ILogListener
        {
            private int _count;
            private readonly LogEventArgs[] _lines = new LogEventArgs[Kept];

            public void LogEvent(object sender, LogEventArgs eventArgs)
            {
                // Sized for the newest Kept however many land here, so there is no
                // lock and no list to hold up the game's own logging in.
                _lines[(Interlocked.Increment(ref _count) - 1) % Kept] = eventArgs;
            }

            public void Dispose() { }

            internal List<string> Newest()
            {
                var result = new List<string>(Kept);
                int total = Volatile.Read(ref _count);
                // Walks from oldest to newest over at most the last Kept lines.
                for (int i = Math.Max(0, total - Kept); i < total; i++)
                {
                    // A null slot has not been written yet.
                    if (_lines[i % Kept] != null) result.Add(_lines[i % Kept].ToString());
                }
                return result;
            }
        }

        private static void Watch()
        {
            int last = Environment.TickCount;
            int stalledFor = 0;
            // The dump is saved for the first freeze only.
            bool dumped = false;

            while (true)
            {
                // Checked once a second, so a freeze's length is known to about a second.
                Thread.Sleep(1000);
                try
                {
                    int now = Environment.TickCount;

                    // A sleep that takes longer than that was not one: the game was
                    // paused in a debugger or suspended outright. This loop has to move
                    // again before a miss is believed.
                    if (now - last > StallRecordPolicy.LongestNapMs) Volatile.Write(ref _frame, now);
                    last = now;

                    int quiet = now - Volatile.Read(ref _frame);

                    // Still frozen. Recorded once per freeze, when it passes the line.
                    if (stalledFor > 0)
                    {
                        // quiet only grows while no frame arrives. Anything shorter means a frame
                        // came and the game carried on.
                        if (quiet >= stalledFor) { stalledFor = quiet; continue; }
                        Recovered(stalledFor);
                        stalledFor = 0;
                        continue;
                    }

                    // Checked only here, so switching it off during a freeze still lets the
                    // recovery be noted.
                    if (!_enabled.Value) continue;
                    // Unfocused without runInBackground means Unity has paused frames itself,
                    // which is not a freeze.
                    if (!StallRecordPolicy.Stalled(quiet, _seconds.Value, _inRoom, !_background && !_focused)) continue;

                    stalledFor = quiet;
                    // Report writes the file afresh, so it has to come before Dump, whose outcome
                    // is appended to it.
                    Report(quiet);
                    if (!dumped)
                    {
                        dumped = true;
                        Dump();
                    }
                }
                catch (Exception e)
                {
                    // Stops watching rather than failing again every second.
                    Append("Stall record stopped: " + e.GetBaseException().Message);
                    // Ends the thread, and nothing is watched after this.
                    break;
                }
            }
        }

        private static void Report(int quiet)
        {
            List<string> newest = Lines.Newest();
            // The newest line to finish logging. It is found at the end of LogOutput.log only if
            // that write completed.
            string lastFinished = newest.Count > 0 ? newest[newest.Count - 1] : "";
            string logTail = Tail(InBepInEx("LogOutput.log"));
            bool selecting = Selecting();

            var report = new StringBuilder();
            report.AppendLine("Saved " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                + " after " + (quiet / 1000) + " seconds without a frame. Level: " + _level
                + ". Focused: " + _focused + ".");

            // The reading first, then the lines as logged and as the files hold them,
            // so it does not have to be taken on its word.
            report.AppendLine(StallRecordPolicy.Reading(lastFinished, logTail, selecting));

            report.AppendLine().AppendLine("=== Last lines to finish logging");
            foreach (string line in newest)
            {
                report.AppendLine(line);
            }
            report.AppendLine().AppendLine("=== End of LogOutput.log").AppendLine(logTail);
            report.AppendLine().AppendLine("=== End of Unity's log").AppendLine(Tail(_unityLog)).AppendLine();

            // Replaces any earlier report, so only the latest freeze is kept, with later lines
            // appended after it.
            File.WriteAllText(InBepInEx(ReportName), report.ToString());
        }

        private static void Recovered(int stalledFor)
        {
            string line = "The game carried on after about " + (stalledFor / 1000)
                + " seconds, so this was a long freeze and not a hang.";
            Append(line);
            _log?.Invoke("Stall record: " + line + " Report: " + "BepInEx/" + ReportName);
        }

        private static void Dump()
        {
            // A dump that cannot be written is noted in the report instead.
            try
            {
                // Create replaces an earlier dump file.
                using (var file = new FileStream(InBepInEx(DumpName), FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    // SetLastError on the import is what lets GetLastWin32Error report why this
                    // failed.
                    Append(MiniDumpWriteDump(GetCurrentProcess(), GetCurrentProcessId(),
                            file.SafeFileHandle.DangerousGetHandle(), ThreadInfoDump,
                            IntPtr.Zero, IntPtr.Zero, IntPtr.Zero)
                        ? "Thread stacks saved to " + DumpName + "."
                        : "Thread stacks unavailable: Windows error " + Marshal.GetLastWin32Error() + ".");
                }
            }
            catch (Exception e)
            {
                Append("Thread stacks unavailable: " + e.GetBaseException().Message);
            }
        }

        // Text selected in the console window holds every write to it until the
        // selection clears.
        private static bool Selecting()
        {
            try
            {
                ConsoleSelection selection;
                // Also false where the call fails, such as when no console is attached.
                return GetConsoleSelectionInfo(out selection) && (selection.Flags & SelectionInProgress) != 0;
            }
            catch (Exception)
            {
                // The natives are only missing on a platform that has no such window.
                return false;
            }
        }

        private static string InBepInEx(string name)
        {
            return Path.Combine(Paths.BepInExRootPath, name);
        }

        private static void Append(string line)
        {
            try
            {
                File.AppendAllText(InBepInEx(ReportName), line + Environment.NewLine);
            }
            catch (IOException)
            {
                // Nowhere to record it.
            }
        }

        private static string Tail(string path)
        {
            try
            {
                // The logger holds the file open for writing, so opening it without Write and
                // Delete sharing would fail.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read | FileShare.Write))
                {
                    // A 1 MB file is read from 4,096 bytes before its end, and a smaller one from
                    // the start.
                    long from = Math.Max(0L, stream.Length - TailBytes);
                    stream.Seek(from, SeekOrigin.Begin);
                    // The seek can land inside a multi-byte character, so the first character read
                    // may not match the file.
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception e)
            {
                return "Unavailable: " + e.GetBaseException().Message;
            }
        }
    }
}
