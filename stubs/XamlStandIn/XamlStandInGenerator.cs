// Stands in for the WinUI XAML compiler on builds off Windows, where its XamlCompiler.exe cannot run
// (README). For each .xaml with x:Class whose class is in the build it emits what that compiler
// would: a typed field for each x:Name (but one the class declares itself) and an
// InitializeComponent() that loads the file's XAML (XamlReader.Load of its text, kept here as a
// string), binds those fields and hooks the handlers named in its attributes. Handlers inside
// templates can't be reached from the page, so they are only checked against their events (a
// generated Connect method, never called). x:Bind becomes {Binding}, which XamlReader reads.
// Element types come from the XAML namespaces: the default one maps to Microsoft.UI.Xaml and its
// Controls, Controls.Primitives, Shapes, Documents and Media namespaces (and Windows.UI, for
// Color); "using:" prefixes to theirs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;

namespace XamlStandIn;

[Generator]
public sealed class XamlStandInGenerator : IIncrementalGenerator
{
    const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
    static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

    // Where the default XAML namespace's element types live.
    static readonly string[] DefaultNamespaces =
    {
        "Microsoft.UI.Xaml", "Microsoft.UI.Xaml.Controls", "Microsoft.UI.Xaml.Controls.Primitives",
        "Microsoft.UI.Xaml.Shapes", "Microsoft.UI.Xaml.Documents", "Microsoft.UI.Xaml.Media", "Windows.UI",
    };

    static readonly DiagnosticDescriptor Unknown = new("XSI001", "Unknown XAML type",
        "{0}: no type '{1}' for element '{2}'", "XamlStandIn", DiagnosticSeverity.Error, true);

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        var files = context.AdditionalTextsProvider
            .Where(f => f.Path.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
            .Select((f, ct) => (f.Path, Text: f.GetText(ct)?.ToString() ?? ""));
        context.RegisterSourceOutput(files.Combine(context.CompilationProvider),
            (spc, pair) => Emit(spc, pair.Left.Path, pair.Left.Text, pair.Right));
    }

    static void Emit(SourceProductionContext spc, string path, string text, Compilation compilation)
    {
        var doc = XDocument.Parse(text);
        var root = doc.Root!;
        var className = (string?)root.Attribute(X + "Class");
        // A XAML file whose code-behind is out of the build gets nothing.
        if (className == null || compilation.GetTypeByMetadataName(className) is not { } owner) return;
        root.Attribute(X + "Class")!.Remove();

        var fields = new List<(string Modifier, string Type, string Name)>();
        var hooks = new StringBuilder();
        var connect = new StringBuilder();
        int auto = 0, ids = 0;
        foreach (var element in root.DescendantsAndSelf().ToList())
        {
            if (element.Name.LocalName.Contains('.')) continue; // a property element
            var type = Resolve(compilation, element.Name);
            if (type == null)
            {
                spc.ReportDiagnostic(Diagnostic.Create(Unknown, Location.None, Path.GetFileName(path),
                    element.Name.NamespaceName, element.Name.LocalName));
                continue;
            }
            var typeName = type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
            var inTemplate = element.Ancestors().Any(a => a.Name.LocalName.EndsWith("Template"));
            var name = (string?)element.Attribute(X + "Name") ?? (string?)element.Attribute("Name");
            var modifier = ((string?)element.Attribute(X + "FieldModifier"))?.ToLowerInvariant() ?? "private";
            element.Attribute(X + "FieldModifier")?.Remove();
            // A name the class declares itself is its own to bind (as SettingsPage.5 does).
            if (name != null && !inTemplate && element != root && owner.GetMembers(name).IsEmpty)
                fields.Add((modifier, typeName, name));

            var events = element.Attributes()
                .Where(a => a.Name.Namespace == XNamespace.None && !a.Value.StartsWith("{") && IsEvent(type, a.Name.LocalName))
                .ToList();
            if (events.Count == 0) continue;
            string target;
            if (element == root) target = "this";
            else if (inTemplate)
            {
                target = "t" + ++ids;
                connect.AppendLine($"        if (id == {ids} && target is {typeName} {target})");
                connect.AppendLine("        {");
            }
            else
            {
                if (name != null) target = name;
                else
                {
                    element.SetAttributeValue(X + "Name", name = "__StandIn" + ++auto);
                    target = $"(({typeName})content.FindName(\"{name}\"))";
                }
            }
            foreach (var e in events)
            {
                (inTemplate ? connect : hooks).AppendLine($"        {(inTemplate ? "    " : "")}{target}.{e.Name.LocalName} += {e.Value};");
                e.Remove();
            }
            if (inTemplate) connect.AppendLine("        }");
        }

        string? content = null, resources = null;
        foreach (var child in root.Elements())
        {
            var target = child;
            if (child.Name.LocalName == root.Name.LocalName + ".Resources")
            {
                target = child.Elements().Count() == 1 && child.Elements().First().Name.LocalName == "ResourceDictionary"
                    ? child.Elements().First()
                    : new XElement(XName.Get("ResourceDictionary", Presentation), child.Elements());
                resources = Fragment(root, target);
            }
            else if (!child.Name.LocalName.Contains('.')) content = Fragment(root, target);
        }

        var ns = className.Substring(0, Math.Max(0, className.LastIndexOf('.')));
        var src = new StringBuilder();
        src.AppendLine($"// <auto-generated/> by the XAML stand-in (stubs/XamlStandIn) from {Path.GetFileName(path)}.");
        src.AppendLine("#nullable disable");
        if (ns.Length > 0) src.AppendLine($"namespace {ns};");
        src.AppendLine($"partial class {owner.Name}");
        src.AppendLine("{");
        foreach (var f in fields) src.AppendLine($"    {f.Modifier} {f.Type} {f.Name};");
        src.AppendLine("    private bool _contentLoaded;");
        src.AppendLine("    public void InitializeComponent()");
        src.AppendLine("    {");
        src.AppendLine("        if (_contentLoaded) return;");
        src.AppendLine("        _contentLoaded = true;");
        if (resources != null)
            src.AppendLine($"        this.Resources = (global::Microsoft.UI.Xaml.ResourceDictionary)global::Microsoft.UI.Xaml.Markup.XamlReader.Load({Literal(resources)});");
        if (content != null)
        {
            src.AppendLine($"        var content = (global::Microsoft.UI.Xaml.FrameworkElement)global::Microsoft.UI.Xaml.Markup.XamlReader.Load({Literal(content)});");
            src.AppendLine("        this.Content = content;");
            foreach (var f in fields) src.AppendLine($"        {f.Name} = ({f.Type})content.FindName(\"{f.Name}\");");
        }
        src.Append(hooks);
        src.AppendLine("    }");
        if (connect.Length > 0)
        {
            src.AppendLine("    private void Connect(int id, object target)");
            src.AppendLine("    {");
            src.Append(connect);
            src.AppendLine("    }");
        }
        src.AppendLine("}");
        spc.AddSource(className + ".g.cs", SourceText.From(src.ToString(), Encoding.UTF8));
    }

    // The element's type through its XAML namespace: the default one, or "using:" a CLR namespace.
    static INamedTypeSymbol? Resolve(Compilation compilation, XName name)
    {
        var ns = name.NamespaceName;
        if (ns.StartsWith("using:")) return compilation.GetTypeByMetadataName(ns.Substring(6) + "." + name.LocalName);
        if (ns == X.NamespaceName) return compilation.GetTypeByMetadataName("System." + name.LocalName);
        if (ns != Presentation) return null;
        return DefaultNamespaces.Select(n => compilation.GetTypeByMetadataName(n + "." + name.LocalName))
            .FirstOrDefault(t => t != null);
    }

    static bool IsEvent(INamedTypeSymbol? type, string name)
    {
        for (; type != null; type = type.BaseType)
            if (type.GetMembers(name).OfType<IEventSymbol>().Any()) return true;
        return false;
    }

    // One element as standalone XAML: the root's namespace declarations, x:Bind read as {Binding}.
    static string Fragment(XElement root, XElement element)
    {
        var copy = new XElement(element);
        foreach (var a in root.Attributes().Where(a => a.IsNamespaceDeclaration))
            if (copy.Attribute(a.Name) == null) copy.Add(new XAttribute(a));
        foreach (var e in copy.DescendantsAndSelf())
        {
            e.Attribute(X + "DataType")?.Remove();
            foreach (var a in e.Attributes().Where(a => a.Value.StartsWith("{x:Bind")))
                a.Value = "{Binding" + a.Value.Substring("{x:Bind".Length);
        }
        return copy.ToString(SaveOptions.DisableFormatting);
    }

    static string Literal(string s) => "@\"" + s.Replace("\"", "\"\"") + "\"";
}
