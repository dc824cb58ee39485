/*
 * Tells whether a script parameter is a constant or a variable.
 */
namespace Weave.Scripting;

public enum ScriptParameterKind
{
    Constant = 0,
    Variable = 1,
}
