// Stand-in for the AssemblyChat tool that the assembly-chat plugin runs as `dotnet AssemblyChat.dll`.
// It reads the assembly's metadata (System.Reflection.Metadata, nothing is loaded or run):
//   scan <dll> --output <dir> [--svg]   writes <assembly>.puml (public types and members), with --svg also <assembly>.svg
//   stats <dll>                         prints counts of the public types by kind and of their public methods
//   chat <dir> --question <q> --format markdown [--alt N]
//                                       answers from the .puml files in <dir>: the types and members whose names
//                                       match words of the question; --alt N also writes alternatives.json
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

string Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

switch (args.FirstOrDefault())
{
    case "scan" when args.Length > 1:
    {
        var types = PublicTypes(args[1]);
        var outputDir = Option("--output") ?? ".";
        var name = Path.GetFileNameWithoutExtension(args[1]);
        var puml = new StringBuilder("@startuml\n");
        foreach (var type in types)
        {
            puml.AppendLine($"{type.Kind} {type.FullName} {{");
            foreach (var member in type.Members) puml.AppendLine($"  +{member}");
            puml.AppendLine("}");
        }
        puml.AppendLine("@enduml");
        var pumlFile = Path.Combine(outputDir, name + ".puml");
        File.WriteAllText(pumlFile, puml.ToString());
        Console.WriteLine($"Scanned {types.Count} public types of {name}.");
        Console.WriteLine($"Wrote {pumlFile}");
        if (args.Contains("--svg"))
        {
            var svgFile = Path.Combine(outputDir, name + ".svg");
            var lines = types.Select((t, i) => $"<text x=\"10\" y=\"{20 * (i + 1)}\">{SecurityElement.Escape($"{t.Kind} {t.FullName}")}</text>");
            File.WriteAllText(svgFile, $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"800\" height=\"{20 * (types.Count + 1)}\" font-family=\"monospace\" font-size=\"14\">{string.Concat(lines)}</svg>");
            Console.WriteLine($"Wrote {svgFile}");
        }
        return 0;
    }
    case "stats" when args.Length > 1:
    {
        var types = PublicTypes(args[1]);
        Console.WriteLine($"Public types: {types.Count}");
        foreach (var group in types.GroupBy(t => t.Kind).OrderBy(g => g.Key)) Console.WriteLine($"  {group.Key}: {group.Count()}");
        Console.WriteLine($"Public methods: {types.Sum(t => t.Members.Count(m => m.EndsWith(')')))}");
        return 0;
    }
    case "chat" when args.Length > 1:
    {
        var question = Option("--question") ?? "";
        var words = Regex.Matches(question, @"\w{3,}").Select(m => m.Value).ToArray();
        bool Matches(string name) => words.Any(w => name.Contains(w, StringComparison.OrdinalIgnoreCase));
        var matches = new List<(string Type, string Member)>();
        foreach (var file in Directory.GetFiles(args[1], "*.puml"))
        {
            string type = null;
            foreach (var line in File.ReadLines(file).Select(l => l.Trim()))
            {
                if (line.EndsWith('{'))
                {
                    type = line.Split(' ')[1];
                    if (Matches(type.Split('.')[^1])) matches.Add((type, null));
                }
                else if (line.StartsWith('+') && type != null && Matches(line[1..].Split('(')[0])) matches.Add((type, line[1..]));
            }
        }
        Console.WriteLine($"## {question}\n");
        if (matches.Count == 0) Console.WriteLine("No type or member of the scanned assemblies matches the question.");
        foreach (var (type, member) in matches) Console.WriteLine(member == null ? $"- type `{type}`" : $"- member `{member}` of `{type}`");
        if (int.TryParse(Option("--alt"), out var alt))
        {
            var others = matches.Skip(1).Take(alt).Select(m => new { type = m.Type, member = m.Member });
            File.WriteAllText(Path.Combine(args[1], "alternatives.json"), JsonSerializer.Serialize(others));
        }
        return 0;
    }
    default:
        Console.Error.WriteLine("Usage: AssemblyChat scan <dll> --output <dir> [--svg] | stats <dll> | chat <dir> --question <q> --format markdown [--alt N]");
        return 2;
}

static List<(string Kind, string FullName, List<string> Members)> PublicTypes(string dll)
{
    using var pe = new PEReader(File.OpenRead(dll));
    var reader = pe.GetMetadataReader();
    var result = new List<(string, string, List<string>)>();
    foreach (var handle in reader.TypeDefinitions)
    {
        var type = reader.GetTypeDefinition(handle);
        var visibility = type.Attributes & TypeAttributes.VisibilityMask;
        if (visibility != TypeAttributes.Public && visibility != TypeAttributes.NestedPublic) continue;
        var name = reader.GetString(type.Name);
        var ns = reader.GetString(type.Namespace);
        var baseName = type.BaseType.Kind == HandleKind.TypeReference ? reader.GetString(reader.GetTypeReference((TypeReferenceHandle)type.BaseType).Name) : "";
        var kind = (type.Attributes & TypeAttributes.Interface) != 0 ? "interface"
            : baseName == "Enum" ? "enum"
            : baseName == "ValueType" ? "struct"
            : baseName == "MulticastDelegate" ? "delegate"
            : "class";
        var members = type.GetMethods().Select(reader.GetMethodDefinition)
            .Where(m => (m.Attributes & MethodAttributes.MemberAccessMask) == MethodAttributes.Public && (m.Attributes & MethodAttributes.SpecialName) == 0)
            .Select(m => reader.GetString(m.Name) + "()")
            .Concat(type.GetProperties().Select(p => reader.GetString(reader.GetPropertyDefinition(p).Name)))
            .Distinct().ToList();
        result.Add((kind, string.IsNullOrEmpty(ns) ? name : ns + "." + name, members));
    }
    return result;
}
