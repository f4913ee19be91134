// Runs a pattern file over a data file and prints the tree of patterns as JSON, then the log.
using HexpatSharp;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: HexpatDump PATTERN DATA");
    return 2;
}
string folder = Path.GetDirectoryName(Path.GetFullPath(args[0]))!;
var options = new EvaluationOptions
{
    ResolveInclude = name => File.Exists(Path.Combine(folder, name)) ? File.ReadAllText(Path.Combine(folder, name)) : null,
};
var result = Hexpat.Evaluate(File.ReadAllText(args[0]), File.ReadAllBytes(args[1]), options);
if (result.Error != null)
{
    Console.Error.WriteLine($"error (line {result.ErrorLine}): {result.Error}");
    return 1;
}
Console.WriteLine(result.ToJson());
foreach (var line in result.Log) Console.WriteLine(line);
return 0;
