/*
 * Two empty attributes that tag script members, each taking the required Sequence from their base.
 */
namespace Weave.Scripting;

public class ScriptConstantAttribute : ScriptParameterAttribute
{

}
public class ScriptVariableAttribute : ScriptParameterAttribute
{

}
