namespace HexpatSharp.Tests;

/// <summary>Evaluates scripts for the tests.</summary>
internal static class Script
{
    /// <summary>Evaluates a script that must succeed.</summary>
    public static EvaluationResult Run(string source, byte[]? data = null, EvaluationOptions? options = null)
    {
        var result = Hexpat.Evaluate(source, data ?? [], options);
        Assert.True(result.Error == null, result.Error);
        return result;
    }

    /// <summary>The log of a script that must succeed.</summary>
    public static List<string> Log(string source, byte[]? data = null, EvaluationOptions? options = null)
        => Run(source, data, options).Log;

    /// <summary>Evaluates a script that must fail.</summary>
    public static EvaluationResult Fail(string source, byte[]? data = null, EvaluationOptions? options = null)
    {
        var result = Hexpat.Evaluate(source, data ?? [], options);
        Assert.NotNull(result.Error);
        return result;
    }
}
