/*
 * Both methods are Conditional on DEBUG, so calls to them are removed from builds without that
 * symbol.
 */
using System.Diagnostics;

internal static class DebugAssertions
{
    [Conditional("DEBUG")]
    internal static void ResetDebugState()
    {
    }

    [Conditional("DEBUG")]
    internal static void ValidateDebugFlag(bool condition)
    {
    }
}
