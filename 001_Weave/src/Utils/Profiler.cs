using System;

namespace Weave.Utils;

/// <summary>
/// A simple class for profiling code execution.
/// </summary>
public class Profiler(string name) : IDisposable {
    /// <summary>
    /// Timing uses wall-clock DateTime.Now from construction to Dispose, so it spans the whole
    /// using block.
    /// </summary>
    private readonly DateTime _start = DateTime.Now;

    /// <summary>
    /// The name of the profiler.
    /// </summary>
    public string Name { get; } = name;

    /// <summary>
    /// Disposes the profiler and writes the elapsed time to the console.
    /// </summary>
    public void Dispose() {
        var elapsed = DateTime.Now - _start;
        Console.WriteLine($"{Name} finished in {elapsed.TotalMilliseconds}ms.");
    }
}
