/*
 * Base attribute for tagging script parameters; every use must set Sequence.
 */
using System;

namespace Weave.Scripting;

public abstract class ScriptParameterAttribute : Attribute
{
    public required int Sequence { get; init; }
}
