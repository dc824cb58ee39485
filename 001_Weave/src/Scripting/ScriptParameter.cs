/*
 * Named, typed script parameters that carry a Sequence number, split into constant and variable
 * kinds, plus a name/value property.
 */
using System;
using System.Collections.Generic;

namespace Weave.Scripting;

public abstract class ScriptParameter
{
    public string Name { get; set; }

    public Type Type { get; set; }

    public int Sequence { get; set; }
}

public class ScriptConstant : ScriptParameter
{

}

public class ScriptVariable : ScriptParameter
{

}

/// <summary>
/// Name and Value are held in their own properties, not as entries of the inherited dictionary.
/// </summary>
public class ScriptProperty : Dictionary<string, object>
{
    public ScriptProperty(string name, object value)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; set; }

    public object Value { get; set; }
}
