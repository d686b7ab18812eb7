// Stand-in for MAUI's runtime XAML inflation (the partner of stubs/Maui.Xaml's generator): builds the element tree of an
// x:Class from its embedded XAML by reflection — creates elements, sets the properties the stand-in types have, wires
// event handlers to the x:Class's methods, fills Content/Children, takes {DataTemplate T}, registers x:Name names.
// Attributes and property elements it has no member for (purely visual ones: colors, fonts, spacing, Grid.Row…) are ignored.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;

namespace Microsoft.Maui.Controls.Xaml
{
    public static class XamlLoader
    {
        const string X = "http://schemas.microsoft.com/winfx/2009/xaml";
        const string X2006 = "http://schemas.microsoft.com/winfx/2006/xaml";
        const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        static readonly ConcurrentDictionary<Type, XElement> Xaml = new();

        /// <summary>Fills <paramref name="root"/> from the XAML whose x:Class is its type; returns the x:Name scope.</summary>
        public static IReadOnlyDictionary<string, object> Load(object root)
        {
            var xml = Xaml.GetOrAdd(root.GetType(), Find);
            var names = new Dictionary<string, object>();
            Fill(root, xml, root, names);
            return names;
        }

        static XElement Find(Type type)
        {
            var asm = type.Assembly;
            foreach (var res in asm.GetManifestResourceNames().Where(n => n.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase)))
            {
                using var s = asm.GetManifestResourceStream(res)!;
                var root = XDocument.Load(s).Root!;
                var cls = (string?)root.Attribute(XName.Get("Class", X)) ?? (string?)root.Attribute(XName.Get("Class", X2006));
                if (cls == type.FullName) return root;
            }
            throw new InvalidOperationException($"No embedded XAML with x:Class {type.FullName}");
        }

        static void Fill(object obj, XElement el, object root, Dictionary<string, object> names)
        {
            var type = obj.GetType();
            foreach (var a in el.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                if (a.Name.NamespaceName is X or X2006)
                {
                    if (a.Name.LocalName == "Name")
                    {
                        names[a.Value] = obj;
                        if (obj is Element named) named.StyleId = a.Value;
                    }
                    continue;
                }
                if (a.Name.LocalName.Contains('.')) continue; // attached layout properties
                if (type.GetEvent(a.Name.LocalName) is { } ev)
                {
                    var method = root.GetType().GetMethod(a.Value, Members)
                        ?? throw new InvalidOperationException($"{root.GetType().Name} has no handler {a.Value}");
                    ev.AddEventHandler(obj, Delegate.CreateDelegate(ev.EventHandlerType!, root, method));
                }
                else if (type.GetProperty(a.Name.LocalName) is { CanWrite: true } p && Convert(a.Value, p.PropertyType, el) is { } v)
                {
                    p.SetValue(obj, v);
                }
            }
            foreach (var child in el.Elements().Where(c => !c.Name.LocalName.Contains('.'))) // property elements: resources
            {
                var t = Resolve(child.Name.NamespaceName, child.Name.LocalName, root);
                // An element whose type is not found, or is not an Element, is skipped silently,
                // where MAUI's XAML loader throws a parse error for an unknown type.
                if (t == null || Activator.CreateInstance(t) is not Element c) continue;
                Fill(c, child, root, names);
                switch (obj)
                {
                    case Layout l when c is View v: l.Add(v); break;
                    case Shell s when c is ShellContent sc: sc.Parent = s; s.Items.Add(sc); break;
                    default: type.GetProperty("Content")?.SetValue(obj, c); break;
                }
            }
        }

        static object? Convert(string value, Type type, XElement el)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            // Markup extensions are not evaluated: a string property given {Binding …} or
            // {StaticResource …} receives that text as it stands, where MAUI would resolve it.
            if (type == typeof(string)) return value;
            if (type.IsEnum) return Enum.TryParse(type, value, true, out var e) ? e : null;
            if (type == typeof(DataTemplate) && value.StartsWith("{DataTemplate "))
            {
                var name = value[14..^1].Trim();
                var colon = name.IndexOf(':');
                var ns = colon < 0 ? el.GetDefaultNamespace() : el.GetNamespaceOfPrefix(name[..colon]);
                var t = Resolve(ns?.NamespaceName ?? "", name[(colon + 1)..], null)
                    ?? throw new InvalidOperationException("Unknown type in " + value);
                return new DataTemplate(t);
            }
            if (type.IsPrimitive) return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            return type.GetMethod("op_Implicit", [typeof(string)])?.Invoke(null, [value]);
        }

        static Type? Resolve(string xmlns, string name, object? root)
        {
            var ns = xmlns.StartsWith("clr-namespace:") ? xmlns[14..].Split(';')[0]
                : xmlns.StartsWith("using:") ? xmlns[6..] : "Microsoft.Maui.Controls";
            var full = ns + "." + name;
            return root?.GetType().Assembly.GetType(full) ?? typeof(XamlLoader).Assembly.GetType(full)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(full)).FirstOrDefault(t => t != null);
        }
    }
}
