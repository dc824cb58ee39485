/*
 * Pairs an engine name with a delegate that produces an ILlmEngine.
 */
using System;
using System.Text.Json;

namespace Weave.AI;

public sealed record LlmEngineDescriptor(string Name, Func<ILlmEngine> Factory)
{
    /// <summary>
    /// Displays just the name.
    /// </summary>
    public override string ToString() => Name;
}
