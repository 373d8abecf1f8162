/*
 * Defines the exception raised when a BASIC program fails at run time, carrying its source line.
 */
using BraraLor.Core.Lexing;

namespace BraraLor.Core.Interpreter;

public sealed class BasicRuntimeException(string message, int? sourceLine = null, Exception? innerException = null) : Exception(message, innerException)
{
    public int SourceLine { get; } = sourceLine ?? 0;
}
