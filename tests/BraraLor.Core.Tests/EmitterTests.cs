/*
 * Unit tests for the C code generator and for the CSourceOptimizer text passes. They check the
 * generated C by substring, without compiling it.
 */
using BraraLor.Core.CodeGen;
using BraraLor.Core.Parsing;

namespace BraraLor.Core.Tests;

public sealed class EmitterTests
{
    /// <summary>
    /// Every variable used anywhere, assigned or only read, is declared as a static global. Numbers
    /// become basic_X doubles, strings become basic_R_str buffers, and arrays become a basic_M_arr
    /// pointer with dimension sizes. The single DATA item sizes __data_pool to 1.
    /// </summary>
    [Fact]
    public void EmitDeclaresEveryGlobalAndWritesDoubleLiteralsAndComparisons()
    {
        var c = new SingleFileCEmitter().Emit(new Parser().Parse("""
            10 DIM M(2, 3) : INPUT #1, Q
            20 FOR I = 1 TO 2 : NEXT I : IF A = 3 THEN X = 1 ELSE READ R$
            30 IF B$ <> "YES" THEN PRINT 1 / 3 : RESTORE
            40 OPEN #1, "F", "I" : M(1, 2) = C
            50 DATA 7
            """));
        foreach (var declaration in new[]
        {
            "static double basic_A", "static double basic_I", "static double basic_X", "static double basic_C", "static double basic_Q",
            "static char basic_R_str[1024]", "static char basic_B_str[1024]",
            "static double *basic_M_arr", "static size_t basic_M_arr_d1", "static FILE *__file[17]", "__data_pool[1]"
        })
            Assert.Contains(declaration, c);
        // Literals are emitted as doubles, and comparisons yield BASIC truth values, -1.0 or 0.0;
        // string comparisons go through __compare.
        Assert.Contains("((1.0) / (3.0))", c);
        Assert.Contains("((basic_A) == (3.0) ? -1.0 : 0.0)", c);
        Assert.Contains("(__compare(basic_B_str, \"YES\") != 0 ? -1.0 : 0.0)", c);
        // This program uses no rb_ runtime helper, so none remains in the output.
        Assert.DoesNotContain("rb_", c);
        Assert.StartsWith("#include", c);
    }

    [Theory]
    [InlineData("10 NEXT I\n", "NEXT has no matching FOR")]
    [InlineData("10 WHILE 1\n20 PRINT 1\n", "WHILE has no matching WEND")]
    [InlineData("10 PRINT STAT_MEAN(1, 2)\n", "expects 1 argument")]
    public void EmitRefusesProgramsItCannotTranslate(string source, string message)
    {
        // The lambda covers both parsing and emitting, so only the message is fixed, not which
        // stage throws.
        var error = Assert.ThrowsAny<Exception>(() => new SingleFileCEmitter().Emit(new Parser().Parse(source)));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void OptimizerCallsGroupPruneAndDeduplicate()
    {
        const string runtime = """
            #ifndef _WIN32
            #define _POSIX_C_SOURCE 200809L
            #endif
            #include <math.h>
            static double rb_helper(double x) { return floor(x); }
            static int rb_counter = 0;
            static double rb_used(double x) { return rb_helper(x) + 1; }
            static double rb_unused(void) { return 2; }
            """;
        // An include that follows runtime code is moved ahead of that code, while the leading
        // #ifndef preamble stays first.
        var grouped = CSourceOptimizer.GroupRuntimeSections(runtime + "#include <stdio.h>\nstatic int rb_more(void) { return 3; }\n");
        Assert.True(grouped.IndexOf("#include <stdio.h>") < grouped.IndexOf("rb_helper"));
        Assert.StartsWith("#ifndef _WIN32", grouped);

        // Pruning keeps rb_used, which main calls, and rb_helper, which is reached only through
        // rb_used. It drops the unreferenced function and the unreferenced global.
        var pruned = CSourceOptimizer.PruneRuntime(runtime, "int main(void) { return (int)rb_used(1.5); }");
        Assert.Contains("rb_used", pruned);
        Assert.Contains("rb_helper", pruned);
        Assert.DoesNotContain("rb_unused", pruned);
        Assert.DoesNotContain("rb_counter", pruned);

        var deduplicated = CSourceOptimizer.DeduplicateIncludes("#include <math.h>\nint a;\n#include <math.h>\n#include <stdio.h>\nint b;\n");
        Assert.Equal(1, deduplicated.Split("#include <math.h>").Length - 1);
        Assert.Contains("#include <stdio.h>", deduplicated);

        // The unused static function is removed, and so is the math.h include, which main does not
        // use.
        var minimized = CSourceOptimizer.Minimize("#include <stdio.h>\n#include <math.h>\nstatic int dead(void) { return 1; }\nint main(void) { puts(\"x\"); return 0; }\n");
        Assert.DoesNotContain("dead", minimized);
        Assert.DoesNotContain("math.h", minimized);

        // A function header inside a block comment must not be taken as code, and helper,
        // referenced only from a function-pointer table, must survive.
        var tabled = CSourceOptimizer.Minimize("/*\nstatic int fake(void) {\n*/\nstatic int helper(void) { return 7; }\nstatic int (*const table[])(void) = { helper };\nint main(void) { return table[0](); }\n");
        Assert.Contains("static int helper(void) { return 7; }", tabled);
    }
}
