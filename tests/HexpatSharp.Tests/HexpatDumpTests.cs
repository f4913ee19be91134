using System.Reflection;

namespace HexpatSharp.Tests;

public class HexpatDumpTests
{
    // Runs the example program on a pattern file, its data and the files beside them.
    private static (int Code, string Output, string Error) Dump(string pattern, byte[] data, Dictionary<string, string>? files = null)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var (name, text) in files ?? []) File.WriteAllText(Path.Combine(folder, name), text);
        File.WriteAllText(Path.Combine(folder, "main.hexpat"), pattern);
        File.WriteAllBytes(Path.Combine(folder, "data.bin"), data);
        TextWriter output = new StringWriter(), error = new StringWriter(), stdout = Console.Out, stderr = Console.Error;
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            var main = Assembly.Load("HexpatDump").EntryPoint!;
            var code = (int)main.Invoke(null, [new[] { Path.Combine(folder, "main.hexpat"), Path.Combine(folder, "data.bin") }])!;
            return (code, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void PrintsTheTreeAndTheLogWithIncludesFromThePatternsFolder()
    {
        var (code, output, _) = Dump("""
            #include "header.hexpat"
            Header header @ 0;
            std::print("version {}", header.version);
            """, [2, 0], new() { ["header.hexpat"] = "struct Header { u16 version; };" });

        Assert.Equal(0, code);
        Assert.Contains("\"type\": \"Header\"", output);
        Assert.Contains("\"name\": \"version\"", output);
        Assert.EndsWith("]" + Environment.NewLine + "version 2" + Environment.NewLine, output);
    }

    [Fact]
    public void ReportsAnErrorWithItsLineAndExitsWithOne()
    {
        var (code, output, error) = Dump("u8 a;\nu8 b = ;", [1]);

        Assert.Equal(1, code);
        Assert.Equal("", output);
        Assert.StartsWith("error (line 2): ", error);
    }
}
