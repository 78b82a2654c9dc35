// Stand-in for the Cyrovex document SDK's operation results: a list of text or file results.
namespace Cyrovex;

public sealed class ResultContainer
{
    public List<OperationResult> ResultCollection { get; } = new();

    internal static ResultContainer OfFiles(IEnumerable<string> paths)
    {
        var container = new ResultContainer();
        container.ResultCollection.AddRange(paths.Select(p => new OperationResult(p, isFile: true)));
        return container;
    }
}

public sealed class OperationResult
{
    internal OperationResult(object data, bool isFile)
    {
        Data = data;
        IsFile = isFile;
    }

    public object Data { get; }
    public bool IsFile { get; }
    public bool IsString => !IsFile && Data is string;
    public bool IsStream => Data is Stream;

    public string ToFile() => IsFile ? (string)Data : throw new InvalidOperationException("The result is not a file.");

    public override string ToString() => Data?.ToString() ?? "";
}

public static class License
{
    // No licence can be verified without the real SDK, so every licence is refused.
    public static void Set(string path) =>
        throw new InvalidOperationException($"The licence '{path}' cannot be verified: this build uses the document SDK stand-in, which accepts no licence.");
}
