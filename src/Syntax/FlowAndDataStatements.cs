/*
 * Immutable syntax-tree records for BASIC jump, subroutine, loop and DATA/READ statements, each
 * passing its source line to the BasicStatement base. Only the GOSUB record computes anything.
 */
namespace BraraLor.Core.Syntax;

public sealed record GotoStatement(int TargetLine, int SourceLine) : BasicStatement(SourceLine);

public sealed record GosubStatement(BasicExpression Target, int SourceLine) : BasicStatement(SourceLine)
{
    /// <summary>
    /// Yields an int only for a NumberExpression holding a whole value from 1 to 65535; for example
    /// 100.0 gives 100, while 100.5, 0 or any non-literal expression gives null. GOTO, by contrast,
    /// stores its target line directly.
    /// </summary>
    public int? TargetLine =>
        Target is NumberExpression numberExpression && numberExpression.Value == Math.Truncate(numberExpression.Value)
            && numberExpression.Value >= 1.0 && numberExpression.Value <= 65535.0
            ? (int)numberExpression.Value
            : null;
}

public sealed record ReturnStatement(int SourceLine) : BasicStatement(SourceLine);

public sealed record ForStatement(
    string Name,
    BasicExpression Start,
    BasicExpression End,
    BasicExpression Step,
    int SourceLine) : BasicStatement(SourceLine);

public sealed record NextStatement(string Name, int SourceLine) : BasicStatement(SourceLine);

public sealed record WhileStatement(BasicExpression Condition, int SourceLine) : BasicStatement(SourceLine);

public sealed record WendStatement(int SourceLine) : BasicStatement(SourceLine);

public sealed record DataStatement(IReadOnlyList<BasicValue> Values, int SourceLine) : BasicStatement(SourceLine);

public sealed record ReadStatement(IReadOnlyList<string> Names, int SourceLine) : BasicStatement(SourceLine);
