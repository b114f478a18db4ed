// Stand-in for the phone's XAML parser: reads a page's XAML (embedded in its assembly), creates the
// elements, sets attributes by property type, fills content properties, records x:Name and x:Key,
// and binds event attributes to the page's methods. Markup extensions are ignored.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Markup;
using Windows.UI.Xaml.Media;

namespace Windows.UI.Xaml
{
    /// <summary>
    /// Loads a page's markup by reflection over this assembly's Windows.UI.Xaml types. Unlike the
    /// platform parser, it drops attached properties such as Grid.Row and every x: attribute except
    /// x:Name. It also skips, rather than rejects, child elements of a type that has no content
    /// property.
    /// </summary>
    internal static class XamlLoader
    {
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly Dictionary<string, Type> XamlTypes = typeof(UIElement).Assembly.GetExportedTypes()
            .Where(t => t.Namespace != null && t.Namespace.StartsWith("Windows.UI.Xaml"))
            .GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First());

        public static void Load(object component, Uri resourceLocator)
        {
            var name = resourceLocator.AbsolutePath.TrimStart('/');
            XElement root;
            using (var stream = component.GetType().Assembly.GetManifestResourceStream(name))
                root = XDocument.Load(stream).Root;
            var scope = new Dictionary<string, object>();
            Fill(component, root, component, scope);
            if (component is FrameworkElement element) element.NameScope = scope;

            var radios = new List<RadioButton>();
            Collect(component, radios);
            // A radio button with no GroupName gets an empty group here, whereas the platform
            // groups such buttons with the others in the same parent panel.
            foreach (var radio in radios)
                radio.Group = radios.Where(r => r.GroupName != null && r.GroupName == radio.GroupName).ToArray();
        }

        private static void Collect(object element, List<RadioButton> radios)
        {
            if (element is RadioButton radio) radios.Add(radio);
            if (element is UIElement ui) foreach (var child in ui.LogicalChildren()) Collect(child, radios);
        }

        private static object Create(XElement element, object component, Dictionary<string, object> scope)
        {
            var type = ResolveType(element.Name, component);
            var instance = Activator.CreateInstance(type);
            Fill(instance, element, component, scope);
            return instance;
        }

        private static Type ResolveType(XName name, object component)
        {
            if (name.NamespaceName.StartsWith("using:"))
            {
                var fullName = name.NamespaceName.Substring(6) + "." + name.LocalName;
                var type = component.GetType().Assembly.GetType(fullName)
                    ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);
                if (type != null) return type;
            }
            else if (XamlTypes.TryGetValue(name.LocalName, out var type))
            {
                return type;
            }
            throw new InvalidOperationException("XAML: unknown element " + name);
        }

        private static void Fill(object target, XElement element, object component, Dictionary<string, object> scope)
        {
            var type = target.GetType();
            foreach (var attribute in element.Attributes())
            {
                if (attribute.IsNamespaceDeclaration) continue;
                if (attribute.Name == X + "Name")
                {
                    scope[attribute.Value] = target;
                    if (target is FrameworkElement named) named.Name = attribute.Value;
                    continue;
                }
                if (attribute.Name.Namespace != XNamespace.None || attribute.Name.LocalName.Contains('.')) continue;

                var eventInfo = type.GetEvent(attribute.Name.LocalName);
                if (eventInfo != null)
                {
                    var method = component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).First(m => m.Name == attribute.Value);
                    eventInfo.AddEventHandler(target, Delegate.CreateDelegate(eventInfo.EventHandlerType, component, method));
                    continue;
                }

                var property = type.GetProperty(attribute.Name.LocalName);
                if (property == null) throw new InvalidOperationException("XAML: " + type.Name + " has no property " + attribute.Name.LocalName);
                if (attribute.Value.StartsWith("{")) continue;
                property.SetValue(target, ConvertValue(attribute.Value, property.PropertyType));
            }

            foreach (var child in element.Elements())
            {
                PropertyInfo property;
                IEnumerable<XElement> values;
                if (child.Name.LocalName.Contains('.'))
                {
                    property = type.GetProperty(child.Name.LocalName.Substring(child.Name.LocalName.IndexOf('.') + 1));
                    values = child.Elements();
                }
                else
                {
                    var content = type.GetCustomAttribute<ContentPropertyAttribute>(true);
                    if (content == null) continue;
                    property = type.GetProperty(content.Name);
                    values = new[] { child };
                }

                foreach (var valueElement in values)
                {
                    var value = Create(valueElement, component, scope);
                    var current = property.GetValue(target);
                    if (current is IDictionary dictionary) dictionary.Add((string)valueElement.Attribute(X + "Key"), value);
                    else if (current is IList list && !(current is string)) list.Add(value);
                    else property.SetValue(target, value);
                }
            }
        }

        private static object ConvertValue(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type == typeof(object)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(Uri)) return new Uri(text);
            if (type == typeof(Thickness))
            {
                var parts = text.Split(',').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                return parts.Length == 1 ? new Thickness(parts[0]) : parts.Length == 2 ? new Thickness(parts[0], parts[1], parts[0], parts[1]) : new Thickness(parts[0], parts[1], parts[2], parts[3]);
            }
            if (type == typeof(Brush))
            {
                if (!text.StartsWith("#")) return new SolidColorBrush(Colors.FromName(text) ?? throw new FormatException("XAML: unknown colour " + text));
                var argb = uint.Parse(text.Substring(1), NumberStyles.HexNumber);
                if (text.Length == 7) argb |= 0xFF000000;
                return new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
            }
            if (type == typeof(IconElement)) return new SymbolIcon((Symbol)Enum.Parse(typeof(Symbol), text));
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
