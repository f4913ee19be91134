using System.Globalization;
using System.Runtime.ExceptionServices;

namespace HexpatSharp;

public sealed class EvaluationOptions
{
    /// <summary>Maximum number of patterns created in one evaluation.</summary>
    public ulong PatternLimit { get; set; } = 2_097_152;

    /// <summary>Maximum number of elements one array may have.</summary>
    public ulong ArrayLimit { get; set; } = 2_097_152;

    /// <summary>Maximum nesting depth of the nested pattern tree.</summary>
    public int EvalDepth { get; set; } = 2048;

    /// <summary>
    /// Abort evaluation after roughly this many interpreted steps.
    /// </summary>
    public long StepLimit { get; set; } = 200_000_000L;

    /// <summary>Byte order used for patterns that don't say otherwise.</summary>
    public Endian DefaultEndian { get; set; }

    /// <summary>
    /// Resolves <c>#include &lt;file&gt;</c> directives.  Return <c>null</c> if the file isn't available.
    /// </summary>
    public Func<string, string?>? ResolveInclude { get; set; }

    /// <summary>A copy for one evaluation, which its pragmas may change.</summary>
    internal EvaluationOptions Copy() => (EvaluationOptions)MemberwiseClone();
}

public sealed class EvaluationResult
{
    public List<Pattern> Patterns { get; } = [];
    public List<string> Log { get; } = [];
    public Dictionary<string, string> Pragmas { get; } = new(StringComparer.Ordinal);

    /// <summary>Fatal evaluation error, or <c>null</c> if evaluation succeeded.</summary>
    public string? Error { get; set; }
    public int ErrorLine { get; set; }

    internal Interpreter? Interpreter { get; set; }

    /// <summary>
    /// Serializes the evaluated pattern tree to JSON.
    /// </summary>
    public string ToJson(PatternJson.Options? options = null) => PatternJson.ToJson(this, options);
}

public static class Hexpat
{
    public static EvaluationResult Evaluate(string source, byte[] data, EvaluationOptions? options = null)
    {
        options = options?.Copy() ?? new EvaluationOptions();
        var result = new EvaluationResult();
        try
        {
            var pre = new Preprocessor(options.ResolveInclude);
            var processed = pre.Process(source);
            var program = new Parser(processed).ParseProgram();

            // Built-in standard library definitions, placed ahead of the script's own items.
            var library = new Parser(new Preprocessor(null).Process(Prelude.Source)).ParseProgram();
            // The prelude is parsed from source on every call, and its items go before the
            // script's, so its types are declared before any script statement runs.
            program.Items.InsertRange(0, library.Items);
            foreach (var (key, value) in pre.Pragmas)
                result.Pragmas[key] = value;
            foreach (var warning in pre.Warnings)
                result.Log.Add("warning: " + warning);
            ApplyPragmas(pre.Pragmas, options);

            var interpreter = new Interpreter(data, options, result);
            result.Interpreter = interpreter;
            RunWithLargeStack(() => interpreter.Run(program));
        }
        catch (HexpatException ex)
        {
            // Only script errors are caught here; any other exception, rethrown from the worker
            // thread, reaches the caller.
            result.Error = ex.Message;
            result.ErrorLine = ex.Line;
        }
        return result;
    }

    // Each level of nested patterns takes stack, more so while an error unwinds through
    // it, so the interpreter gets a stack deep enough for the largest '#pragma eval_depth'.
    private static void RunWithLargeStack(Action action)
    {
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try { action(); }
            catch (Exception ex) { error = ex; }
        }, 1 << 30);
        thread.Start();
        thread.Join();
        // Rethrowing on the calling thread keeps the original stack trace, so a HexpatException
        // still reaches the catch in Evaluate.
        if (error != null) ExceptionDispatchInfo.Throw(error);
    }

    private static void ApplyPragmas(Dictionary<string, string> pragmas, EvaluationOptions options)
    {
        if (pragmas.TryGetValue("pattern_limit", out var pl) && TryParseInt(pl, out var plv) && plv > 0)
            options.PatternLimit = Math.Max(options.PatternLimit, (ulong)plv);
        if (pragmas.TryGetValue("array_limit", out var al) && TryParseInt(al, out var alv) && alv > 0)
            options.ArrayLimit = Math.Max(options.ArrayLimit, (ulong)alv);
        if (pragmas.TryGetValue("eval_depth", out var ed) && TryParseInt(ed, out var edv) && edv > 0)
            options.EvalDepth = (int)Math.Max(options.EvalDepth, Math.Min(edv, 65536));
        if (pragmas.TryGetValue("endian", out var endian))
            options.DefaultEndian = endian.Trim().ToLowerInvariant() == "big" ? Endian.Big : Endian.Little;
    }

    internal static bool TryParseInt(string text, out long value)
    {
        text = text.Trim();
        // A "0x" or "0X" prefix parses the rest as hex, so "0x10" gives 16; failure or overflow
        // returns false.
        return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? long.TryParse(text.AsSpan(2), NumberStyles.HexNumber, null, out value)
            : long.TryParse(text, out value);
    }
}
