/*
 * Six interpreter run states; Ready is zero, so any default-initialized value reads as Ready.
 */
namespace BraraLor.Core.Interpreter;

public enum BasicExecutionState
{
    Ready,
    Running,
    Paused,
    Stopped,
    Completed,
    Faulted,
}
