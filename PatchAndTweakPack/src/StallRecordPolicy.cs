using System;

namespace ValuablesPatchpack
{
    // Decides when a freeze is recorded, and what the saved logs say about where the
    // game stopped.
    internal static class StallRecordPolicy
    {
        internal const int DefaultSeconds = 30;
        internal const int FewestSeconds = 15;
        internal const int MostSeconds = 120;

        // A longer gap between the watcher's rounds means the process itself was suspended.
        internal const int LongestNapMs = 5000;

        // Only in a room, and not while the game is paused for being out of focus.
        internal static bool Stalled(int quietMs, int seconds, bool inRoom, bool paused)
        {
            // At the default of 30 this means 30,000 ms without a frame.
            return inRoom && !paused && quietMs >= seconds * 1000;
        }

        internal static string Reading(string lastFinished, string logTail, bool selecting)
        {
            // Checked first, because a held console write stops logging whatever the lines below
            // show.
            if (selecting) return "Text is selected in the BepInEx console window, and log writes wait until that clears.";
            if (string.IsNullOrEmpty(lastFinished) || string.IsNullOrEmpty(logTail)) return "No log lines to compare.";
            // Both are trimmed because the file ends its lines with a newline. The comparison is
            // ordinal so that culture plays no part.
            if (!logTail.TrimEnd().EndsWith(lastFinished.TrimEnd(), StringComparison.Ordinal))
                return "The newest line in LogOutput.log never finished logging, so the game stopped inside Unity's log write.";
            return "The newest line finished logging, so the game stopped in game or mod code after it, or while writing the next line.";
        }
    }
}
