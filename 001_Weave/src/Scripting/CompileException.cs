/*
 * Exception for a script that fails to compile, always with one fixed message.
 */
using System;

namespace Weave.Scripting;

public class CompileException : Exception
{
    public CompileException() : base("Unable to compile script!")
    {
    }
}
