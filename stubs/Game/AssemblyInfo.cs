// Stand-in for the game's assembly attributes: the IL stays optimized (the pack's transpilers match release shapes), but
// the runtime compiles these methods without inlining, so a Harmony patch on a small game method also takes effect
// where another game method calls it, as under the game's own runtime.
using System.Diagnostics;

[assembly: Debuggable(DebuggableAttribute.DebuggingModes.Default | DebuggableAttribute.DebuggingModes.DisableOptimizations)]
