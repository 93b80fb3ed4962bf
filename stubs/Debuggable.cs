// Part of the stand-ins' build: the JIT neither optimizes nor inlines the stand-in game's methods, so Harmony patches on them always run.
using System.Diagnostics;
[assembly: Debuggable(DebuggableAttribute.DebuggingModes.Default | DebuggableAttribute.DebuggingModes.DisableOptimizations)]
