// Stand-in for the MAUI XAML runtime (not the real one): InitializeComponent of each generated partial class calls
// XamlLoader.Load, which builds the element tree from the XAML file embedded under its path in the app's source folder.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls.Xaml
{
    public class XamlParseException : Exception
    {
        public XamlParseException(string message) : base(message) { }
    }

    public static class XamlLoader
    {
        private const string MauiNs = "http://schemas.microsoft.com/dotnet/2021/maui";
        private const string XNs = "http://schemas.microsoft.com/winfx/2009/xaml";

        public static void Load(object root, string path)
        {
            var loader = new Loader(root, path, []);
            loader.Fill(root, ReadXaml(root.GetType().Assembly, path).Root);
            foreach (var (name, element) in loader.Names)
                root.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.SetValue(root, element);
        }

        private static XDocument ReadXaml(Assembly assembly, string path)
        {
            using var stream = assembly.GetManifestResourceStream(path) ?? throw new XamlParseException("no XAML resource " + path);
            return XDocument.Load(stream);
        }

        private static Type ResolveType(XElement scope, string prefixedName)
        {
            var parts = prefixedName.Split(':');
            var ns = parts.Length > 1 ? scope.GetNamespaceOfPrefix(parts[0]) : scope.GetDefaultNamespace();
            return ResolveType(ns + parts[^1]);
        }

        private static Type ResolveType(XName name)
        {
            string[] clrNamespaces = name.NamespaceName == MauiNs ? ["Microsoft.Maui.Controls", "Microsoft.Maui.Graphics"]
                : name.NamespaceName.StartsWith("clr-namespace:") ? [name.NamespaceName["clr-namespace:".Length..].Split(';')[0]]
                : [];
            foreach (var ns in clrNamespaces)
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                    if (assembly.GetType(ns + "." + name.LocalName) is { } type) return type;
            throw new XamlParseException("type not found: " + name);
        }

        private sealed class Loader
        {
            private readonly object _root;
            private readonly string _path;
            private readonly List<object> _ancestors;
            public readonly Dictionary<string, object> Names = new();

            public Loader(object root, string path, List<object> ancestors)
            {
                _root = root;
                _path = path;
                _ancestors = ancestors;
            }

            public void Fill(object target, XElement element)
            {
                _ancestors.Add(target);
                foreach (var attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
                    SetAttribute(target, element, attribute);
                foreach (var child in element.Elements())
                {
                    if (child.Name.LocalName.Contains('.'))
                        SetPropertyElement(target, child);
                    else
                        AddContent(target, Create(child), child);
                }
                _ancestors.RemoveAt(_ancestors.Count - 1);
            }

            private void SetAttribute(object target, XElement element, XAttribute attribute)
            {
                var name = attribute.Name.LocalName;
                if (attribute.Name.NamespaceName == XNs)
                {
                    if (name != "Name") return;
                    Names[attribute.Value] = target;
                    if (target is Element named) named.XName = attribute.Value;
                    return;
                }
                // Attached properties such as Grid.Row are skipped here, unlike MAUI, which sets
                // them on the element.
                if (name.Contains('.')) return;
                if (target is ResourceDictionary dictionary && name == nameof(ResourceDictionary.Source))
                {
                    var source = Path.GetRelativePath(".", Path.Combine(Path.GetDirectoryName(_path), attribute.Value)).Replace('\\', '/');
                    new Loader(_root, source, []).Fill(dictionary, ReadXaml(_root.GetType().Assembly, source).Root);
                    return;
                }
                if (target.GetType().GetEvent(name) is { } ev)
                {
                    var handler = _root.GetType().GetMethod(attribute.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?? throw new XamlParseException($"No method {attribute.Value} found on type {_root.GetType()} for {name}");
                    ev.AddEventHandler(target, Delegate.CreateDelegate(ev.EventHandlerType, _root, handler));
                    return;
                }
                var property = target.GetType().GetProperty(name);
                // An unknown or read-only property name is silently ignored in this stub, while
                // MAUI's XAML loading reports an error for it.
                if (property == null || !property.CanWrite) return;
                var value = attribute.Value.StartsWith('{') ? Markup(element, attribute.Value) : ConvertText(element, attribute.Value, property.PropertyType);
                if (value is Binding binding)
                    binding.Attach((BindableObject)target, property);
                else if (value != null)
                    property.SetValue(target, value);
            }

            private void SetPropertyElement(object target, XElement propertyElement)
            {
                var property = target.GetType().GetProperty(propertyElement.Name.LocalName.Split('.')[1]);
                if (property == null) return;
                foreach (var child in propertyElement.Elements())
                {
                    var value = Create(child);
                    if (value is Element element && target is Element parent) element.Parent = parent;
                    if (property.GetValue(target) is IList list)
                        list.Add(value);
                    else if (property.GetValue(target) is ResourceDictionary dictionary && value is not ResourceDictionary)
                        AddContent(dictionary, value, child);
                    else
                        property.SetValue(target, value);
                }
            }

            private void AddContent(object target, object value, XElement element)
            {
                if (target is ResourceDictionary dictionary)
                {
                    // Without x:Key the entry is keyed by the value's own type name. So every
                    // implicit Style shares the key of the Style type, and the last one replaces
                    // the others. MAUI keys an implicit Style by the full name of its TargetType.
                    dictionary.Add(element.Attribute(XName.Get("Key", XNs))?.Value ?? value.GetType().FullName, value);
                    return;
                }
                var name = target.GetType().GetCustomAttribute<ContentPropertyAttribute>()?.Name
                    ?? throw new XamlParseException($"{target.GetType().Name} takes no content");
                var property = target.GetType().GetProperty(name);
                if (property.GetValue(target) is IList list)
                    list.Add(value);
                else
                    property.SetValue(target, value);
                if (value is Element child && target is Element parent) child.Parent = parent;
            }

            private object Create(XElement element)
            {
                if (element.Name == XName.Get("Static", XNs)) return Static(element, element.Attribute("Member").Value);
                var type = ResolveType(element.Name);
                if (type == typeof(DataTemplate))
                {
                    var content = element.Elements().Single();
                    var ancestors = _ancestors.ToList();
                    return new DataTemplate { Load = () => new Loader(_root, _path, ancestors.ToList()).Create(content) };
                }
                if (!element.HasElements && !string.IsNullOrWhiteSpace(element.Value)) return ConvertText(element, element.Value.Trim(), type);
                var value = Activator.CreateInstance(type);
                Fill(value, element);
                return value;
            }

            // {StaticResource key}, {x:Static prefix:Type.Member}, {DataTemplate prefix:Type}, {Binding Path, Converter=, StringFormat='', Mode=}
            private object Markup(XElement scope, string text)
            {
                var body = text.Trim()[1..^1].Trim();
                var space = body.IndexOfAny([' ', ',']);
                var kind = space < 0 ? body : body[..space];
                var args = space < 0 ? [] : SplitArguments(body[space..]);
                var first = args.FirstOrDefault(a => a.Key == null).Value;
                switch (kind)
                {
                    case "StaticResource":
                        return Resource(first);
                    case "x:Static":
                        return Static(scope, first);
                    case "DataTemplate":
                        return new DataTemplate(ResolveType(scope, first));
                    case "Binding":
                        var binding = new Binding { Path = first };
                        // Keys other than Path, Converter, StringFormat and Mode, such as
                        // ConverterParameter or Source, are dropped here, so a converter always
                        // gets a null parameter; MAUI applies them.
                        foreach (var (key, value) in args.Where(a => a.Key != null))
                        {
                            if (key == "Path") binding.Path = value;
                            else if (key == "Converter") binding.Converter = (IValueConverter)Markup(scope, value);
                            else if (key == "StringFormat") binding.StringFormat = value;
                            else if (key == "Mode") binding.Mode = Enum.Parse<BindingMode>(value);
                        }
                        return binding;
                    default:
                        throw new XamlParseException("unknown markup extension " + text);
                }
            }

            private static List<(string Key, string Value)> SplitArguments(string text)
            {
                var args = new List<(string, string)>();
                int depth = 0, start = 0;
                var quoted = false;
                for (var i = 0; i <= text.Length; i++)
                {
                    var c = i < text.Length ? text[i] : ',';
                    if (c == '\'') quoted = !quoted;
                    else if (!quoted && c == '{') depth++;
                    else if (!quoted && c == '}') depth--;
                    else if (!quoted && depth == 0 && c == ',')
                    {
                        var part = text[start..i].Trim();
                        start = i + 1;
                        if (part.Length == 0) continue;
                        var eq = part.IndexOf('=');
                        var (key, value) = eq > 0 && !part[..eq].Contains('{') ? (part[..eq].Trim(), part[(eq + 1)..].Trim()) : (null, part);
                        args.Add((key, value.Length > 1 && value[0] == '\'' && value[^1] == '\'' ? value[1..^1] : value));
                    }
                }
                return args;
            }

            private object Resource(string key)
            {
                for (var i = _ancestors.Count - 1; i >= 0; i--)
                {
                    var resources = _ancestors[i] as ResourceDictionary ?? (_ancestors[i] as VisualElement)?.Resources ?? (_ancestors[i] as Application)?.Resources;
                    if (resources != null && resources.TryGetValue(key, out var value)) return value;
                }
                if (Application.Current?.Resources.TryGetValue(key, out var appValue) == true) return appValue;
                throw new XamlParseException($"StaticResource not found for key {key}");
            }

            private static object Static(XElement scope, string member)
            {
                var dot = member.LastIndexOf('.');
                var type = ResolveType(scope, member[..dot]);
                var name = member[(dot + 1)..];
                return type.GetProperty(name, BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                    ?? type.GetField(name, BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                    ?? throw new XamlParseException("x:Static member not found: " + member);
            }

            private static object ConvertText(XElement scope, string text, Type type)
            {
                type = Nullable.GetUnderlyingType(type) ?? type;
                if (type == typeof(string) || type == typeof(object)) return text;
                if (type == typeof(bool)) return bool.Parse(text);
                if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
                if (type == typeof(double)) return double.Parse(text, CultureInfo.InvariantCulture);
                if (type.IsEnum) return Enum.Parse(type, text, true);
                if (type == typeof(Color)) return Color.Parse(text);
                if (type == typeof(Type)) return ResolveType(scope, text);
                if (type == typeof(Thickness))
                {
                    var n = text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    return n.Length switch { 1 => new Thickness(n[0]), 2 => new Thickness(n[0], n[1]), _ => new Thickness(n[0], n[1], n[2], n[3]) };
                }
                // Any other type gives null, which SetAttribute treats as no value, leaving the
                // property unset, where MAUI would convert the text with the type's TypeConverter.
                return null;
            }
        }
    }
}
