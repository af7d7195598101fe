/*
 * Throttles repeated log messages and writes lines to a size-capped file. RepeatLogPolicy counts
 * identical source, severity and text triples in 5-unit windows. It lets the first three in each
 * window through and counts the rest as suppressed. Drain later turns those counts into Report
 * objects and forgets entries idle for more than 60 units. RepeatLogWriter is a background thread
 * that takes queued lines in batches of up to 64 and appends them to a file, rolling it over to a
 * .previous copy past 2 MiB. Both classes guard their shared state with a private lock, and
 * callers must pass now in one consistent unit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace ValuablesPatchpack;

internal sealed class RepeatLogPolicy
{
    internal const int Capacity = 256;
    internal const int MaxText = 16 * 1024;
    internal const string MissingRpc = "RPC method '{0}({2})' not found on object with PhotonView {1}. Implement as non-static. Apply [PunRPC]. Components on children are not found. Return type must be void or IEnumerator (if you enable RunRpcCoroutines). RPCs are a one-way message.";
    internal const string MismatchedRpc = "RPC method '{0}' found on object with PhotonView {1} but has wrong parameters. Implement as '{0}({2})'. PhotonMessageInfo is optional as final parameter.Return type must be void or IEnumerator (if you enable RunRpcCoroutines).";
    private const double Window = 5;
    private readonly Dictionary<Key, Entry> _entries = new Dictionary<Key, Entry>();
    private readonly object _gate = new object();
    internal int Count { get { lock (_gate) return _entries.Count; } }

    /// <summary>
    /// Formats only the two known RPC templates, and only with exactly a string name of at most 256
    /// characters, an int and a signature of at most 1024 characters. Any other input returns null,
    /// so the caller can treat it as an ordinary message.
    /// </summary>
    internal static string FormatRpcError(string format, object[] args)
    {
        if ((format != MissingRpc && format != MismatchedRpc) || args == null || args.Length != 3
            || !(args[0] is string name) || name.Length > Capacity || !(args[1] is int) || !(args[2] is string signature)
            || signature.Length > 1024) return null;
        return string.Format(format, args);
    }

    /// <summary>
    /// Returns true when the message should be logged. Empty or oversized messages, and those with
    /// a null source or severity, bypass throttling and are never tracked. Example in seconds:
    /// calls at 0, 1 and 2 pass, and a fourth at 3 returns false with Suppressed at 1. A call at 5
    /// starts a new window because 5 - 0 &gt;= 5, resets Seen and passes.
    /// </summary>
    internal bool Allow(string source, string severity, string message, double now)
    {
        if (string.IsNullOrEmpty(message) || message.Length > MaxText || source == null || severity == null
            || source.Length > Capacity || severity.Length > 32) return true;
        var key = new Key(source, severity, message);
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out Entry entry))
            {
                if (_entries.Count >= Capacity) return true; // bounded unique-signature flood
                entry = new Entry { Source = source, Severity = severity, Text = message, WindowStart = now, LastReport = now };
                _entries.Add(key, entry);
            }
            if (now - entry.WindowStart >= Window)
            {
                entry.WindowStart = now; entry.Seen = 0;
            }
            // Last feeds the idle check in Drain. It is updated even for suppressed calls, so a
            // message that keeps repeating is not evicted.
            entry.Last = now;
            if (++entry.Seen <= 3) return true;
            entry.Suppressed++; return false;
        }
    }

    /// <summary>
    /// Reports each entry with a pending suppressed count whose last report is at least 5 units
    /// old, or every such entry when force is set, then zeroes the count. Entries with nothing
    /// pending and no calls for more than 60 units are removed, which frees room under Capacity.
    /// </summary>
    internal List<Report> Drain(double now, bool force = false)
    {
        var reports = new List<Report>();
        lock (_gate)
        {
            // Removal waits for a second loop because the dictionary cannot change while it is
            // being enumerated.
            var stale = new List<Key>();
            foreach (var pair in _entries)
            {
                Entry entry = pair.Value;
                if (entry.Suppressed > 0 && (force || now - entry.LastReport >= Window))
                {
                    reports.Add(new Report { Source = entry.Source, Severity = entry.Severity, Text = entry.Text,
                        Suppressed = entry.Suppressed });
                    entry.Suppressed = 0; entry.LastReport = now;
                }
                if (entry.Suppressed == 0 && now - entry.Last > 12 * Window) stale.Add(pair.Key);
            }
            foreach (Key key in stale) _entries.Remove(key);
        }
        return reports;
    }

    /// <summary>
    /// Compares all three strings ordinally. GetHashCode needs all three to be non-null, which
    /// Allow checks before it builds a key.
    /// </summary>
    private readonly struct Key : IEquatable<Key>
    {
        private readonly string _source, _severity, _text;
        internal Key(string source, string severity, string text) { _source = source; _severity = severity; _text = text; }
        public bool Equals(Key other) { return string.Equals(_source, other._source, StringComparison.Ordinal)
            && string.Equals(_severity, other._severity, StringComparison.Ordinal) && string.Equals(_text, other._text, StringComparison.Ordinal); }
        public override bool Equals(object obj) { return obj is Key other && Equals(other); }
        public override int GetHashCode() { return (((_source.GetHashCode() * 397) ^ _severity.GetHashCode()) * 397) ^ _text.GetHashCode(); }
    }

    /// <summary>
    /// Seen counts calls within the current window only, while Suppressed keeps growing across
    /// windows until Drain reports and resets it.
    /// </summary>
    private sealed class Entry
    {
        internal string Source, Severity, Text;
        internal double WindowStart, LastReport, Last;
        internal int Seen;
        internal long Suppressed;
    }
    internal sealed class Report { internal string Source, Severity, Text; internal long Suppressed; }
}

/// <summary>
/// Owns one background thread. Dispose only asks it to stop once the queue is written out, and the
/// thread itself disposes the wait handle when it exits.
/// </summary>
internal sealed class RepeatLogWriter : IDisposable
{
    private readonly string _path;
    private readonly AutoResetEvent _ready = new AutoResetEvent(false);
    private readonly Thread _thread;
    private readonly Queue<string> _pending = new Queue<string>();
    private readonly object _gate = new object();
    private bool _stop;
    private int _failed;
    private int _dropped;
    internal bool Failed { get { return Volatile.Read(ref _failed) != 0; } }
    internal int Dropped { get { return Volatile.Read(ref _dropped); } }

    internal RepeatLogWriter(string path)
    {
        _path = path;
        _thread = new Thread(Run) { IsBackground = true, Name = "PatchAndTweakPack repeat report" };
        _thread.Start();
    }

    /// <summary>
    /// Ignores text after Dispose or after the thread has failed. With 512 lines already waiting,
    /// it counts the line in Dropped instead of queuing it.
    /// </summary>
    internal void Enqueue(string text)
    {
        lock (_gate)
        {
            if (_stop || Failed) return;
            if (_pending.Count >= 512) { Interlocked.Increment(ref _dropped); return; }
            _pending.Enqueue(text);
        }
        // Signals outside the lock. The catch covers a thread that has already exited and disposed
        // the event.
        try { _ready.Set(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// The outer loop waits for a signal, and the inner loop drains the queue in batches of up to
    /// 64 so file writes happen outside the lock. An empty batch ends the thread if stop was
    /// requested, or else goes back to waiting. Any exception marks the writer failed for good.
    /// </summary>
    private void Run()
    {
        try
        {
            while (true)
            {
                _ready.WaitOne();
                while (true)
                {
                    var batch = new List<string>();
                    bool stop;
                    lock (_gate)
                    {
                        while (_pending.Count > 0 && batch.Count < 64) batch.Add(_pending.Dequeue());
                        stop = _stop;
                    }
                    if (batch.Count == 0) { if (stop) return; break; }
                    WriteBatch(batch);
                }
            }
        }
        catch { Interlocked.Exchange(ref _failed, 1); }
        finally { _ready.Dispose(); }
    }

    /// <summary>
    /// Tracks the file length itself, starting from the size on disk. Example: with 2,097,000 bytes
    /// on disk and a 200-byte line, 2,097,200 exceeds 2,097,152, so the file is moved to .previous,
    /// replacing any older copy, and the line starts a new file. The length &gt; 0 test stops a
    /// lone oversized line from rolling an empty file.
    /// </summary>
    private void WriteBatch(List<string> batch)
    {
        long length = File.Exists(_path) ? new FileInfo(_path).Length : 0;
        StreamWriter writer = null;
        try
        {
            foreach (string line in batch)
            {
                int bytes = Encoding.UTF8.GetByteCount(line) + Encoding.UTF8.GetByteCount(Environment.NewLine);
                if (length > 0 && length + bytes > 2 * 1024 * 1024)
                {
                    writer?.Dispose(); writer = null;
                    string previous = _path + ".previous";
                    if (File.Exists(previous)) File.Delete(previous);
                    File.Move(_path, previous);
                    length = 0;
                }
                // Reopened in append mode after a rollover. UTF8Encoding(false) writes no
                // byte-order mark.
                if (writer == null) writer = new StreamWriter(_path, true, new UTF8Encoding(false));
                writer.WriteLine(line);
                length += bytes;
            }
        }
        finally { writer?.Dispose(); }
    }

    public void Dispose()
    {
        // A second call returns at once. Once _stop is set, Enqueue rejects new text, while the
        // thread still writes the lines already queued.
        lock (_gate) { if (_stop) return; _stop = true; }
        try { _ready.Set(); } catch (ObjectDisposedException) { }
    }
}
