/*
 * Shrinks generated C source by text analysis rather than parsing. MaskCText blanks the contents
 * of strings, characters and comments but keeps every offset, so regex searches over the masked
 * copy map straight back onto the real text. Static function definitions are found by header
 * pattern and brace matching. A worklist keeps those reachable from roots and from mentions
 * outside function bodies, and cuts the rest. Static objects that nothing mentions are then
 * removed until none remain, and feature-test macros, SDL_MAIN_HANDLED and unconditional includes
 * are hoisted and deduplicated, with Minimize and PruneRuntime also dropping headers whose names
 * the remaining code never uses.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace BraraLor.Core.CodeGen;

public static class CSourceOptimizer
{
    /// <summary>
    /// Matches a static function definition header at line start: optional const, a one-identifier
    /// return type with optional pointer stars, the name in group 1, and a parameter list with no
    /// parentheses, braces, semicolons or line breaks. The opening brace must follow on the same
    /// line or the next one, and callers rely on the match always ending on that brace. Prototypes
    /// ending in a semicolon do not match.
    /// </summary>
    private static readonly Regex FunctionPattern = new(
        @"(?m)^[ \t]*static[ \t]+(?:const[ \t]+)?[A-Za-z_]\w*(?:[ \t]*\*+)?[ \t]*([A-Za-z_]\w*)[ \t]*\([^(){};\r\n]*\)[ \t]*(?:\r?\n[ \t]*)?\{",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// A plain int main header is not caught by FunctionPattern, which requires static, so it gets
    /// its own pattern with the same brace-ending shape.
    /// </summary>
    private static readonly Regex MainPattern = new(
        @"(?m)^[ \t]*int[ \t]+main[ \t]*\([^(){};\r\n]*\)[ \t]*(?:\r?\n[ \t]*)?\{",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Prunes a whole program rooted at main. The order matters: functions are pruned before static
    /// objects, so objects used only by removed functions become unreferenced, and includes are
    /// filtered last, so headers needed only by removed code are dropped.
    /// </summary>
    public static string Minimize(string source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // The scanf shim block goes first because its macro lines name scanf and fscanf, which
        // IsHeaderUsed would otherwise count as uses of stdio.h.
        var withoutInputShims = RemoveUnusedBasicInputMacros(source);
        var masked = MaskCText(withoutInputShims);
        // Only the names are used here, to tell AddOverloadedJsonGetterRoots which path getters
        // exist; RemoveUnreachableFunctions finds the definitions again itself.
        var functions = FindFunctions(withoutInputShims, masked);
        var roots = new HashSet<string>(StringComparer.Ordinal) { "main" };
        // The roots hold only main at this point, so this call can only add path getters and its
        // removal branch has nothing to remove.
        AddOverloadedJsonGetterRoots(masked, roots, functions.Keys);
        var minimized = RemoveUnreachableFunctions(withoutInputShims, roots);
        minimized = RemoveUnreferencedStaticObjects(minimized);
        return NormalizeIncludes(minimized, preserveSourceIncludes: false);
    }

    /// <summary>
    /// Keeps only the runtime's static functions that the caller mentions as whole words, plus
    /// everything they reach and everything the runtime names outside function bodies. Example: the
    /// caller calls f, and the runtime defines static f, which calls g, and static h, which nothing
    /// mentions; f and g stay and h is cut.
    /// </summary>
    public static string PruneRuntime(string runtimeSource, string callerSource)
    {
        ArgumentNullException.ThrowIfNull(runtimeSource);
        ArgumentNullException.ThrowIfNull(callerSource);

        var maskedRuntime = MaskCText(runtimeSource);
        var functions = FindFunctions(runtimeSource, maskedRuntime);
        var maskedCaller = MaskCText(callerSource);
        // Roots come from the masked caller, so a name that appears only in a caller comment or
        // string literal does not keep a runtime function.
        var roots = FindFunctionReferences(maskedCaller, functions.Keys);
        AddOverloadedJsonGetterRoots(maskedCaller, roots, functions.Keys);
        var pruned = RemoveUnreachableFunctions(runtimeSource, roots);
        return NormalizeIncludes(RemoveUnreferencedStaticObjects(pruned), preserveSourceIncludes: false);
    }

    /// <summary>
    /// Reorders a file into four sections: feature-test macros, unconditional includes, all other
    /// text outside static functions, then the static function definitions in source order. The
    /// sections are separated by blank lines and empty ones are skipped. Anything declared between
    /// two functions therefore moves ahead of every definition.
    /// </summary>
    public static string GroupRuntimeSections(string source)
    {
        ArgumentNullException.ThrowIfNull(source);

        var masked = MaskCText(source);
        var functions = FindFunctions(source, masked).Values
            .OrderBy(static function => function.Start)
            .ToArray();

        var withoutFunctions = new StringBuilder(source);
        // Removing from the highest Start down keeps each earlier function's offsets valid in the
        // builder.
        foreach (var function in functions.OrderByDescending(static function => function.Start))
        {
            withoutFunctions.Remove(function.Start, function.End - function.Start);
        }

        var mixed = withoutFunctions.ToString();
        // Macros are taken out before includes because they are emitted first; a feature-test
        // macro only takes effect when defined ahead of the first system header.
        var (featureTestMacros, afterMacros) = ExtractFeatureTestMacros(mixed);
        var (includes, remaining) = ExtractUnconditionalIncludes(afterMacros);

        // Definition text is cut from the unmasked source by the recorded offsets, so comments and
        // strings inside functions are kept intact.
        var declarations = string.Join(
            Environment.NewLine + Environment.NewLine,
            functions.Select(function => source[function.Start..function.End]));

        return string.Join(
            Environment.NewLine + Environment.NewLine,
            new[]
            {
                featureTestMacros,
                includes,
                remaining.Trim(),
                declarations
            }.Where(section => !string.IsNullOrWhiteSpace(section)));
    }

    /// <summary>
    /// Hoists and deduplicates includes without dropping any for lack of use; SDL_MAIN_HANDLED and
    /// the feature-test blocks move to the top as well.
    /// </summary>
    public static string DeduplicateIncludes(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return NormalizeIncludes(source, preserveSourceIncludes: true);
    }

    /// <summary>
    /// Runs a depth-first worklist over static function bodies. It is seeded with every function
    /// named outside static function bodies (for example in main, in global initializers, in
    /// prototypes or in macros) and with the given roots. Each popped name is marked and the names
    /// in its body are pushed, and unmarked functions are cut. Example: main calls a and a calls b,
    /// while c and d call only each other and have no prototypes; a and b stay, c and d are
    /// removed.
    /// </summary>
    private static string RemoveUnreachableFunctions(
        string source,
        IEnumerable<string> rootNames)
    {
        var masked = MaskCText(source);
        var functions = FindFunctions(source, masked);
        // With no static function found there is nothing to prune, so the text is returned
        // unchanged.
        if (functions.Count == 0)
        {
            return source;
        }

        var reachable = new HashSet<string>(StringComparer.Ordinal);
        var pending = new Stack<string>();
        // Blanking every function range, line breaks included, leaves only file-scope text, and
        // any mention there counts as a use even when it is only a prototype.
        var outsideFunctions = masked.ToCharArray();
        foreach (var function in functions.Values)
        {
            Array.Fill(outsideFunctions, ' ', function.Start, function.End - function.Start);
        }

        foreach (var referencedName in FindFunctionReferences(new string(outsideFunctions), functions.Keys))
        {
            pending.Push(referencedName);
        }

        // A root that is a static function is pushed directly. Roots naming nothing defined are
        // ignored, except main, whose non-static body is located through MainPattern.
        foreach (var rootName in rootNames)
        {
            if (functions.ContainsKey(rootName))
            {
                pending.Push(rootName);
                continue;
            }

            if (rootName != "main")
            {
                continue;
            }

            var mainMatch = MainPattern.Match(masked);
            if (!mainMatch.Success)
            {
                continue;
            }

            // The main match ends on its opening brace, so the body lies strictly between that
            // brace and its partner.
            var mainOpeningBrace = mainMatch.Index + mainMatch.Length - 1;
            var mainClosingBrace = FindMatchingBrace(masked, mainOpeningBrace);
            if (mainClosingBrace < 0)
            {
                continue;
            }

            var mainBody = masked[(mainOpeningBrace + 1)..mainClosingBrace];
            foreach (var referencedName in FindFunctionReferences(mainBody, functions.Keys))
            {
                if (functions.ContainsKey(referencedName))
                {
                    pending.Push(referencedName);
                }
            }
        }

        while (pending.TryPop(out var functionName))
        {
            // Add fails for a name that is already marked, which keeps recursive and mutually
            // recursive functions from looping.
            if (!reachable.Add(functionName))
            {
                continue;
            }

            foreach (var referencedName in FindFunctionReferences(functions[functionName].Body, functions.Keys))
            {
                if (functions.ContainsKey(referencedName) && !reachable.Contains(referencedName))
                {
                    pending.Push(referencedName);
                }
            }
        }

        var unreachableRanges = functions.Values
            .Where(function => !reachable.Contains(function.Name))
            .OrderByDescending(static function => function.Start)
            .ToArray();

        // Each cut runs from the header's line start, indentation included, to just past the
        // closing brace; the line break after it stays.
        var optimized = new StringBuilder(source);
        foreach (var range in unreachableRanges)
        {
            optimized.Remove(range.Start, range.End - range.Start);
        }

        return optimized.ToString();
    }

    /// <summary>
    /// Maps each static function name to its span in the source and its masked body text. The
    /// masked copy has the same length as the source, so its offsets index the real source
    /// directly. A header whose braces never balance is skipped, and a name defined twice keeps the
    /// later definition.
    /// </summary>
    private static Dictionary<string, Function> FindFunctions(string source, string maskedSource)
    {
        var functions = new Dictionary<string, Function>(StringComparer.Ordinal);
        foreach (Match match in FunctionPattern.Matches(maskedSource))
        {
            var openingBrace = match.Index + match.Length - 1;
            var closingBrace = FindMatchingBrace(maskedSource, openingBrace);
            if (closingBrace < 0)
            {
                continue;
            }

            var name = match.Groups[1].Value;
            functions[name] = new Function(
                name,
                match.Index,
                closingBrace + 1,
                maskedSource[(openingBrace + 1)..closingBrace]);
        }

        return functions;
    }

    /// <summary>
    /// Counts braces from the opening one and returns the index where the depth falls back to zero,
    /// or -1 if the text ends first. Example: in {a{b}c} starting at 0, the depth goes 1, 2, 1, 0
    /// and the result is 6. Callers pass masked text, so braces inside strings and comments are not
    /// counted.
    /// </summary>
    private static int FindMatchingBrace(string source, int openingBrace)
    {
        var depth = 0;
        for (var index = openingBrace; index < source.Length; index++)
        {
            if (source[index] == '{')
            {
                depth++;
            }
            else if (source[index] == '}')
            {
                depth--;
                if (depth == 0)
                {
                    return index;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns the subset of functionNames that appear in source as whole words, with one regex per
    /// name. Any mention counts, call or not, so a function's address in a table keeps it. A longer
    /// identifier that merely contains the name does not count, because of the word boundaries.
    /// </summary>
    private static HashSet<string> FindFunctionReferences(
        string source,
        IEnumerable<string> functionNames)
    {
        var references = new HashSet<string>(StringComparer.Ordinal);
        foreach (var name in functionNames)
        {
            if (Regex.IsMatch(
                    source,
                    $@"\b{Regex.Escape(name)}\b",
                    RegexOptions.CultureInvariant))
            {
                references.Add(name);
            }
        }

        return references;
    }

    /// <summary>
    /// Classifies calls through a legacy getter name by their argument count. For each pair whose
    /// path variant is defined, a call with pathArity arguments adds the path variant as a root,
    /// and the legacy name leaves the roots unless some call has legacyArity arguments. Example: a
    /// caller whose only call is rb_json_get_number(obj, key) has arity 2, so
    /// rb_json_get_number_path becomes a root and rb_json_get_number is dropped as a root, though
    /// it still stays if anything else reaches it.
    /// </summary>
    private static void AddOverloadedJsonGetterRoots(
        string maskedCaller,
        HashSet<string> roots,
        IEnumerable<string> functionNames)
    {
        var functions = functionNames.ToHashSet(StringComparer.Ordinal);

        void AddRoot(string legacyName, string pathName, int pathArity, int legacyArity)
        {
            if (!functions.Contains(pathName))
            {
                return;
            }

            if (HasCallArity(maskedCaller, legacyName, pathArity))
            {
                roots.Add(pathName);
            }

            if (!HasCallArity(maskedCaller, legacyName, legacyArity))
            {
                roots.Remove(legacyName);
            }
        }

        AddRoot("rb_json_get_string", "rb_json_get_string_path", 2, 4);
        AddRoot("rb_json_get_number", "rb_json_get_number_path", 2, 3);
    }

    /// <summary>
    /// Returns true if any call of functionName in source has exactly arity arguments. Each call is
    /// scanned from its opening parenthesis to the first ')' at zero nesting. Commas count only at
    /// zero depth of (), [] and {}, and a list holding any non-space character has one more
    /// argument than its separators. Example: f(a, g(b, c)) has one top-level comma and so arity 2,
    /// while f( ) has arity 0.
    /// </summary>
    private static bool HasCallArity(string source, string functionName, int arity)
    {
        foreach (Match match in Regex.Matches(
                     source,
                     $@"\b{Regex.Escape(functionName)}\s*\(",
                     RegexOptions.CultureInvariant))
        {
            // The regex match ends with the parenthesis itself, so this search lands on that same
            // character.
            var openingParenthesis = source.IndexOf('(', match.Index + match.Length - 1);
            var parenthesisDepth = 0;
            var bracketDepth = 0;
            var braceDepth = 0;
            var separatorCount = 0;
            var hasArgument = false;

            for (var index = openingParenthesis + 1; index < source.Length; index++)
            {
                var character = source[index];
                if (character == ')' && parenthesisDepth == 0 &&
                    bracketDepth == 0 && braceDepth == 0)
                {
                    var actualArity = hasArgument
                        ? separatorCount + 1
                        : 0;
                    if (actualArity == arity)
                    {
                        return true;
                    }

                    // Only the first balanced closing parenthesis of each call decides its arity;
                    // if it does not match, the next call is tried.
                    break;
                }

                switch (character)
                {
                    case '(': parenthesisDepth++; break;
                    case ')': parenthesisDepth--; break;
                    case '[': bracketDepth++; break;
                    case ']': bracketDepth--; break;
                    case '{': braceDepth++; break;
                    case '}': braceDepth--; break;
                    case ',':
                        if (parenthesisDepth == 0 && bracketDepth == 0 &&
                            braceDepth == 0)
                        {
                            separatorCount++;
                        }

                        break;
                }

                if (!char.IsWhiteSpace(character))
                {
                    hasArgument = true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Repeats passes until one removes nothing. Each pass takes file-scope lines starting with
    /// static, reads up to the next semicolon as one declaration, and removes it when none of its
    /// declared names appears anywhere else in the masked text. Repeating matters: if object a's
    /// initializer is the only mention of object b, a goes in one pass and b in the next.
    /// </summary>
    private static string RemoveUnreferencedStaticObjects(string source)
    {
        var current = source;
        while (true)
        {
            var masked = MaskCText(current);
            var functions = FindFunctions(current, masked);
            var outsideFunctions = masked.ToCharArray();
            foreach (var function in functions.Values)
            {
                // Function text is blanked except for line breaks, so the line-anchored static
                // search below still finds each outside line start, and static locals inside
                // bodies are never matched.
                for (var offset = function.Start; offset < function.End; offset++)
                {
                    if (outsideFunctions[offset] is not ('\n' or '\r'))
                    {
                        outsideFunctions[offset] = ' ';
                    }
                }
            }

            var outsideText = new string(outsideFunctions);
            var removableRanges = new List<(int Start, int End)>();
            foreach (Match declaration in Regex.Matches(
                         outsideText,
                         @"(?m)^[ \t]*static\b"))
            {
                // The first semicolon ends the declaration, so a static struct whose braces
                // contain a semicolon yields no name at zero brace depth and is kept.
                var terminator = outsideText.IndexOf(';', declaration.Index);
                if (terminator < 0)
                {
                    continue;
                }

                var declarationText = outsideText[declaration.Index..(terminator + 1)];
                var names = GetDeclaredNames(declarationText);
                if (names.Length == 0)
                {
                    continue;
                }

                // Only this declaration is blanked in the full masked copy, so uses inside
                // function bodies or in other declarations keep it.
                var outside = masked.ToCharArray();
                Array.Fill(
                    outside,
                    ' ',
                    declaration.Index,
                    terminator + 1 - declaration.Index);
                var hasExternalReference = names.Any(name =>
                    Regex.IsMatch(
                        new string(outside),
                        $@"\b{Regex.Escape(name)}\b",
                        RegexOptions.CultureInvariant));

                if (!hasExternalReference)
                {
                    removableRanges.Add((declaration.Index, terminator + 1));
                }
            }

            if (removableRanges.Count == 0)
            {
                return current;
            }

            var filtered = new StringBuilder(current);
            foreach (var range in removableRanges.OrderByDescending(static range => range.Start))
            {
                filtered.Remove(range.Start, range.End - range.Start);
            }

            var filteredText = filtered.ToString();
            if (filteredText.Length == current.Length)
            {
                return current;
            }

            current = filteredText;
        }
    }

    /// <summary>
    /// Splits a static declaration at commas and at the semicolon that lie outside (), [] and {},
    /// then takes one name per declarator. Function pointers give the identifier inside (*name);
    /// anything else gives the last identifier before any array suffixes. Example: static int a =
    /// 1, b[4], (*cb)(int); gives a, b and cb. A prototype such as static int f(void); ends in ')'
    /// and yields no name, so it is never removed.
    /// </summary>
    private static string[] GetDeclaredNames(string declaration)
    {
        var text = Regex.Replace(
            declaration,
            @"^\s*static\s+",
            string.Empty,
            RegexOptions.CultureInvariant);
        var declarators = new List<string>();
        var start = 0;
        var parenthesisDepth = 0;
        var bracketDepth = 0;
        var braceDepth = 0;

        for (var index = 0; index < text.Length; index++)
        {
            switch (text[index])
            {
                case '(': parenthesisDepth++; break;
                case ')': parenthesisDepth--; break;
                case '[': bracketDepth++; break;
                case ']': bracketDepth--; break;
                case '{': braceDepth++; break;
                case '}': braceDepth--; break;
                case ',' when parenthesisDepth == 0 && bracketDepth == 0 &&
                    braceDepth == 0:
                    declarators.Add(text[start..index]);
                    start = index + 1;
                    break;
                case ';' when parenthesisDepth == 0 && bracketDepth == 0 &&
                    braceDepth == 0:
                    declarators.Add(text[start..index]);
                    break;
            }
        }

        return declarators.Select(declarator =>
        {
            // Cutting at the first '=' keeps identifiers from the initializer from being taken as
            // the declared name.
            var initializerOffset = declarator.IndexOf('=');
            var declaratorName = initializerOffset < 0
                ? declarator
                : declarator[..initializerOffset];
            var functionPointerMatch = Regex.Match(
                declaratorName,
                @"\(\s*\*+\s*([A-Za-z_]\w*)\s*\)",
                RegexOptions.CultureInvariant);
            if (functionPointerMatch.Success)
            {
                return functionPointerMatch.Groups[1].Value;
            }

            var match = Regex.Match(
                declaratorName,
                @"([A-Za-z_]\w*)\s*(?:\[[^\]]*\])*\s*$",
                RegexOptions.CultureInvariant);
            return match.Success ? match.Groups[1].Value : string.Empty;
        })
            .Where(static name => name.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Rebuilds the top of the file from SDL_MAIN_HANDLED, then the feature-test blocks, then the
    /// unconditional includes, each only when present, and appends the rest with leading blank
    /// lines trimmed. With preserveSourceIncludes false, an include stays only if IsHeaderUsed
    /// finds one of its names in the code left after extraction.
    /// </summary>
    private static string NormalizeIncludes(string source, bool preserveSourceIncludes)
    {
        // Every SDL_MAIN_HANDLED define is removed and a single one is written back ahead of all
        // includes. Because it is removed before the usage check, the define alone cannot keep the
        // SDL header.
        var hadSdlMainHandled = Regex.IsMatch(
            source,
            @"(?m)^[ \t]*#define[ \t]+SDL_MAIN_HANDLED[ \t]*(?:\r?\n)?",
            RegexOptions.CultureInvariant);
        source = Regex.Replace(
            source,
            @"(?m)^[ \t]*#define[ \t]+SDL_MAIN_HANDLED[ \t]*(?:\r?\n)?",
            string.Empty,
            RegexOptions.CultureInvariant);

        var (featureTestMacros, withoutMacros) = ExtractFeatureTestMacros(source);
        var (includeBlock, sourceWithoutIncludes) = ExtractUnconditionalIncludes(withoutMacros);
        // The include lines are already gone from this text, so a header never counts as used
        // because of its own include line.
        var code = MaskCText(sourceWithoutIncludes);
        var includes = includeBlock
            .Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries)
            .Where(include => preserveSourceIncludes || IsHeaderUsed(include, code))
            .ToArray();

        var prefixSections = new List<string>();
        if (hadSdlMainHandled)
        {
            prefixSections.Add("#define SDL_MAIN_HANDLED");
        }

        if (!string.IsNullOrWhiteSpace(featureTestMacros))
        {
            prefixSections.Add(featureTestMacros);
        }

        if (includes.Length > 0)
        {
            prefixSections.Add(string.Join(Environment.NewLine, includes));
        }

        var includePrefix = string.Join(Environment.NewLine, prefixSections);
        if (includePrefix.Length == 0)
        {
            return sourceWithoutIncludes.TrimStart('\r', '\n');
        }

        return includePrefix + Environment.NewLine + sourceWithoutIncludes.TrimStart('\r', '\n');
    }

    /// <summary>
    /// Pulls out each three-line #ifndef _WIN32 block that defines _POSIX_C_SOURCE 200809L or
    /// _GNU_SOURCE, with exactly one space after #ifndef and #define. It returns the distinct
    /// blocks joined by line breaks and the source without any of them. Matches are removed from
    /// last to first so earlier indices stay valid.
    /// </summary>
    private static (string FeatureTestMacros, string Source) ExtractFeatureTestMacros(string source)
    {
        var matches = Regex.Matches(
            source,
            @"(?m)^[ \t]*#ifndef _WIN32\r?\n[ \t]*#define (?:_POSIX_C_SOURCE 200809L|_GNU_SOURCE)\r?\n[ \t]*#endif[ \t]*(?:\r?\n)?",
            RegexOptions.CultureInvariant);
        if (matches.Count == 0)
        {
            return (string.Empty, source);
        }

        var sections = matches
            .Select(match => match.Value.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var stripped = new StringBuilder(source);
        foreach (Match match in matches.Cast<Match>().Reverse())
        {
            stripped.Remove(match.Index, match.Length);
        }

        return (string.Join(Environment.NewLine, sections), stripped.ToString());
    }

    /// <summary>
    /// Walks the source line by line and moves a line out when it is a bare #include of &lt;...&gt;
    /// or "..." with nothing after it and no #if block is open. Every other line is kept and
    /// followed by Environment.NewLine, which normalizes line endings and adds a trailing line
    /// break. Includes are deduplicated ignoring case, keeping the first spelling.
    /// </summary>
    private static (string Includes, string Source) ExtractUnconditionalIncludes(string source)
    {
        var includes = new List<string>();
        var retained = new StringBuilder();
        var conditionalDepth = 0;

        foreach (var line in source.Split(["\r\n", "\n"], StringSplitOptions.None))
        {
            var trimmedLine = line.TrimStart();
            if (conditionalDepth == 0 &&
                Regex.IsMatch(
                    line,
                    @"^[ \t]*#include[ \t]+(?:<[^>\r\n]+>|""[^""\r\n]+"")[ \t]*$",
                    RegexOptions.CultureInvariant))
            {
                includes.Add(line.Trim());
            }
            else
            {
                retained.AppendLine(line);
            }

            // The depth changes after the include test for the same line. Any directive starting
            // with #if, including #ifdef and #ifndef, opens a level, and #endif closes one without
            // going below zero.
            if (trimmedLine.StartsWith("#if", StringComparison.Ordinal))
            {
                conditionalDepth++;
            }
            else if (trimmedLine.StartsWith("#endif", StringComparison.Ordinal))
            {
                conditionalDepth = Math.Max(0, conditionalDepth - 1);
            }
        }

        return (
            string.Join(Environment.NewLine, includes.Distinct(StringComparer.OrdinalIgnoreCase)),
            retained.ToString());
    }

    /// <summary>
    /// Looks up the lowercased header name in a fixed table of names that header provides and
    /// reports whether any of them appears as a whole word in the masked code. A header not in the
    /// table is always kept. Matching is by word, not by call, so a variable named time keeps
    /// time.h, and SDL2/SDL.h is found through its lowercase form.
    /// </summary>
    private static bool IsHeaderUsed(string include, string code)
    {
        var header = Regex.Match(include, @"[<""]([^>""]+)[>""]")
            .Groups[1].Value.ToLowerInvariant();
        var pattern = header switch
        {
            "stdio.h" => @"\b(FILE|stdin|stdout|stderr|EOF|printf|fprintf|sprintf|snprintf|scanf|scanf_s|fscanf|fscanf_s|puts|fputs|putchar|getchar|fgetc|ungetc|fgets|fputc|fopen|fopen_s|fclose|fflush|feof|ferror|fread|fwrite|remove|rename|perror)\b",
            "stdlib.h" => @"\b(malloc|calloc|realloc|free|exit|abort|EXIT_SUCCESS|EXIT_FAILURE|strtod|strtol|strtoul|atoi|atof|rand|srand|RAND_MAX|qsort|bsearch|abs|labs|llabs|getenv)\b",
            "string.h" => @"\b(strlen|strcmp|strncmp|strcpy|strncpy|strcat|strncat|strstr|strchr|strcspn|strpbrk|memcpy|memmove|memset|memcmp|strerror|strncmp)\b",
            "ctype.h" => @"\b(isalnum|isalpha|isdigit|isspace|islower|isupper|tolower|toupper)\b",
            "math.h" => @"\b(acos|asin|atan|atan2|ceil|cos|cosh|exp|fabs|floor|fmax|fmin|fmod|hypot|log|log10|log2|pow|round|sin|sinh|sqrt|tan|tanh|trunc|isfinite|NAN)\b",
            "time.h" => @"\b(clock|time|difftime|CLOCKS_PER_SEC|time_t|clock_t|strftime|gmtime_s|gmtime_r|localtime_s|localtime_r|tm|timespec|nanosleep|clock_gettime|CLOCK_MONOTONIC)\b",
            "stdint.h" => @"\b(int8_t|int16_t|int32_t|int64_t|uint8_t|uint16_t|uint32_t|uint64_t|intptr_t|uintptr_t|SIZE_MAX|UINT64_MAX|UINT32_MAX)\b",
            "stddef.h" => @"\b(NULL|size_t|ptrdiff_t|wchar_t|max_align_t)\b",
            "errno.h" => @"\b(errno|ERANGE|EINTR)\b",
            "stdbool.h" => @"\b(bool|true|false)\b",
            "limits.h" => @"\b(CHAR_BIT|INT_MAX|INT_MIN|LONG_MAX|LONG_MIN|UINT_MAX|ULONG_MAX)\b",
            "sdl2/sdl.h" => @"\bSDL_[A-Za-z_]\w*\b",
            "windows.h" => @"\b(DWORD|LARGE_INTEGER|Sleep|QueryPerformanceFrequency|QueryPerformanceCounter)\b",
            "sqlite3.c" => @"\bsqlite3_[A-Za-z_]\w*\b",
            _ => null
        };

        return pattern is null || Regex.IsMatch(code, pattern, RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Looks for the exact seven-line block that maps __basic_scanf and __basic_fscanf to scanf_s
    /// and fscanf_s under _MSC_VER and to scanf and fscanf otherwise. The block is dropped only
    /// when neither macro name appears in the remaining masked text; otherwise, or when the block
    /// is absent, the source comes back unchanged.
    /// </summary>
    private static string RemoveUnusedBasicInputMacros(string source)
    {
        var match = Regex.Match(
            source,
            @"(?m)^[ \t]*#ifdef _MSC_VER\r?\n[ \t]*#define __basic_scanf scanf_s\r?\n[ \t]*#define __basic_fscanf fscanf_s\r?\n[ \t]*#else\r?\n[ \t]*#define __basic_scanf scanf\r?\n[ \t]*#define __basic_fscanf fscanf\r?\n[ \t]*#endif[ \t]*(?:\r?\n)?",
            RegexOptions.CultureInvariant);
        if (!match.Success)
        {
            return source;
        }

        var withoutBlock = source.Remove(match.Index, match.Length);
        var masked = MaskCText(withoutBlock);
        return Regex.IsMatch(masked, @"\b__(?:basic_scanf|basic_fscanf)\b",
                RegexOptions.CultureInvariant)
            ? source
            : withoutBlock;
    }

    /// <summary>
    /// Returns a copy of the same length in which string and character literals, quotes included,
    /// and both kinds of comment become spaces. Every line break is kept, so line-anchored patterns
    /// still line up, and all other text, preprocessor lines included, is copied unchanged.
    /// Example: in x = '\''; the scanner steps through the opening quote, a backslash that sets
    /// escaped, the escaped quote and the closing quote, so all four become spaces and the
    /// semicolon stays.
    /// </summary>
    private static string MaskCText(string source)
    {
        var masked = source.ToCharArray();
        var state = LexState.Normal;
        var escaped = false;

        for (var index = 0; index < masked.Length; index++)
        {
            var character = source[index];
            var next = index + 1 < source.Length ? source[index + 1] : '\0';

            if (state == LexState.Normal)
            {
                if (character == '"')
                {
                    state = LexState.String;
                    masked[index] = ' ';
                }
                else if (character == '\'')
                {
                    state = LexState.Character;
                    masked[index] = ' ';
                }
                else if (character == '/' && next == '/')
                {
                    // Both slashes are blanked and the second is skipped so it is not read again
                    // as the start of another token.
                    state = LexState.LineComment;
                    masked[index] = ' ';
                    masked[index + 1] = ' ';
                    index++;
                }
                else if (character == '/' && next == '*')
                {
                    state = LexState.BlockComment;
                    masked[index] = ' ';
                    masked[index + 1] = ' ';
                    index++;
                }

                continue;
            }

            if (state is LexState.String or LexState.Character)
            {
                masked[index] = character is '\n' or '\r' ? character : ' ';
                if (escaped)
                {
                    escaped = false;
                }
                else if (character == '\\')
                {
                    escaped = true;
                }
                else if ((state == LexState.String && character == '"') ||
                         (state == LexState.Character && character == '\''))
                {
                    state = LexState.Normal;
                }

                continue;
            }

            // A line comment ends at the line break, which stays in place unmasked.
            if (state == LexState.LineComment)
            {
                if (character is '\n' or '\r')
                {
                    state = LexState.Normal;
                }
                else
                {
                    masked[index] = ' ';
                }

                continue;
            }

            masked[index] = character is '\n' or '\r' ? character : ' ';
            if (character == '*' && next == '/')
            {
                masked[index + 1] = ' ';
                index++;
                state = LexState.Normal;
            }
        }

        return new string(masked);
    }

    /// <summary>
    /// Scanner states of MaskCText; characters stay visible only in Normal.
    /// </summary>
    private enum LexState
    {
        Normal,
        String,
        Character,
        LineComment,
        BlockComment
    }

    /// <summary>
    /// Start is the offset of the header's line start including indentation, End is one past the
    /// closing brace, and Body is the masked text between the braces, used for reference searches.
    /// </summary>
    private sealed record Function(
        string Name,
        int Start,
        int End,
        string Body);
}
