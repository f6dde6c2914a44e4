using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace DataDownloader.Tests;

/// <summary>
/// 001's markup read from App.xaml down: each page template's view, and each view a view places, is read with the
/// view model type it is shown with, and every {Binding} path in it must name members of that type (items of an
/// ItemsSource, a DataContext binding and a template's DataType change the type below them). A binding to a
/// control's own properties (RelativeSource, ElementName) is left to the reader, unless it reads DataContext.
/// </summary>
public sealed partial class ViewBindingTests
{
    private static readonly string Source = SourceFolder();
    private readonly Dictionary<string, Type> _keyedTemplates = new();
    private readonly SortedSet<string> _missing = new();

    [Fact]
    public void Every_binding_path_names_a_member_of_the_view_model_the_view_is_shown_with()
    {
        Check("App.xaml", null);
        Assert.Empty(_missing);
    }

    private void Check(string view, Type? scope) => Walk(XDocument.Load(Path.Combine(Source, view)).Root!, scope, view);

    private void Walk(XElement element, Type? scope, string view)
    {
        if (element.Name.LocalName == "DataTemplate" && element.Attribute("DataType") is { } dataType)
        {
            scope = TypeNamed(element, dataType.Value, view);
            if (scope is not null && element.Attribute(XName.Get("Key", "http://schemas.microsoft.com/winfx/2006/xaml")) is { } key)
                _keyedTemplates[key.Value] = scope;
        }

        Type? own = element.Attribute("DataContext") is { } context ? Resolve(scope, context.Value, view, scope) : scope;
        foreach (XAttribute attribute in element.Attributes().Where(a => a.Name.LocalName != "DataContext"))
        {
            Resolve(own, attribute.Value, view, scope);
            if (Regex.Match(attribute.Value, @"^\{StaticResource (\w+)\}$") is { Success: true } used
                && _keyedTemplates.TryGetValue(used.Groups[1].Value, out Type? templateType) && own is not null
                && !templateType.IsAssignableFrom(own))
                _missing.Add($"{view}: {used.Groups[1].Value} is for {templateType.Name}, shown with {own.Name}");
        }

        if (element.Name.LocalName == "Binding" && element.Attribute("Path") is { } path)
            Resolve(own, "{Binding " + path.Value + "}", view, scope);

        string ns = element.Name.NamespaceName;
        if (ns.StartsWith("clr-namespace:DataDownloader.Views", StringComparison.Ordinal) && own is not null)
            Check(Path.Combine(ns["clr-namespace:DataDownloader.".Length..].Split('.').Append(element.Name.LocalName + ".xaml").ToArray()), own);

        Type? below = element.Attribute("ItemsSource") is { } items ? ItemType(Resolve(own, items.Value, view, scope)) : own;
        foreach (XElement child in element.Elements())
            Walk(child, below, view);
    }

    /// <summary>The type a binding's path leads to from <paramref name="scope"/>, or null when it cannot be followed.</summary>
    private Type? Resolve(Type? scope, string markup, string view, Type? outer)
    {
        Match binding = Binding().Match(markup);
        if (!binding.Success)
            return null;
        string path = binding.Groups["path"].Value;
        if (Regex.IsMatch(markup, @"\b(RelativeSource|ElementName|Source)="))
        {
            // Only DataContext.X through another element is followed, from the view model outside the element.
            if (!path.StartsWith("DataContext.", StringComparison.Ordinal))
                return null;
            (scope, path) = (outer, path["DataContext.".Length..]);
        }

        foreach (string member in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            if (scope is null)
                return null;
            PropertyInfo? property = scope.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .Concat(scope.GetInterfaces().SelectMany(i => i.GetProperties()))
                .FirstOrDefault(p => p.Name == member);
            if (property is null)
                _missing.Add($"{view}: {scope.Name} has no {member}");
            scope = property?.PropertyType;
        }

        return scope;
    }

    private Type? TypeNamed(XElement element, string markup, string view)
    {
        Match type = Regex.Match(markup, @"^\{x:Type (\w+):(\w+)\}$");
        string clr = element.GetNamespaceOfPrefix(type.Groups[1].Value)!.NamespaceName["clr-namespace:".Length..];
        Type? found = typeof(ViewBindingTests).Assembly.GetType(clr + "." + type.Groups[2].Value);
        if (found is null)
            _missing.Add($"{view}: {markup} is not in the tests' build");
        return found;
    }

    private static Type? ItemType(Type? sequence) =>
        sequence?.GetInterfaces().Append(sequence)
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            ?.GetGenericArguments()[0];

    [GeneratedRegex(@"^\{Binding(\s+(?!\w+=)(?<path>[^,}\s]+)|[^}]*?\bPath=(?<path>[^,}\s]+))?")]
    private static partial Regex Binding();

    private static string SourceFolder([CallerFilePath] string here = "") =>
        Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "001_DataDownloader", "src");
}
