// Stand-in for Silverlight's XAML parser: builds the element tree of a XAML file into its component at run time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml.Linq;

namespace System.Windows
{
    /// <summary>
    /// Builds a component's element tree from XAML at run time by reflection: Load parses the XML
    /// and Fill applies the root's attributes and children to the component itself, while Create
    /// instantiates each nested element by its resolved type and fills it recursively, with one
    /// shared dictionary collecting x:Name entries.
    /// </summary>
    internal static class XamlLoader
    {
        private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly XName ClassName = XName.Get("Class", XamlNamespace);
        private static readonly XName KeyName = XName.Get("Key", XamlNamespace);
        private static readonly XName NameName = XName.Get("Name", XamlNamespace);

        public static void Load(object component, Stream xaml, Assembly assembly)
        {
            Dictionary<string, object> names = new Dictionary<string, object>();
            FrameworkElement root = component as FrameworkElement;
            if (root != null) root._names = names;
            Fill(component, XElement.Load(xaml), component, names, assembly);
        }

        private static object Create(XElement element, object component, Dictionary<string, object> names, Assembly assembly)
        {
            object created = Activator.CreateInstance(ResolveType(element.Name, assembly));
            Fill(created, element, component, names, assembly);
            return created;
        }

        private static void Fill(object target, XElement element, object component, Dictionary<string, object> names, Assembly assembly)
        {
            Type type = target.GetType();
            Storyboard storyboard = target as Storyboard;
            if (storyboard != null) storyboard._scope = component as FrameworkElement;

            foreach (XAttribute attribute in element.Attributes())
            {
                string name = attribute.Name.LocalName;
                if (attribute.IsNamespaceDeclaration || attribute.Name == ClassName || attribute.Name == KeyName)
                {
                    continue;
                }
                if (attribute.Name == NameName)
                {
                    names[attribute.Value] = target;
                    if (target is FrameworkElement) ((FrameworkElement)target).Name = attribute.Value;
                }
                else if (name.Contains("."))
                {
                    // An attached property, Owner.Property, is set through Owner.SetProperty
                    string[] parts = name.Split('.');
                    MethodInfo setter = ResolveType(XName.Get(parts[0], element.GetDefaultNamespace().NamespaceName), assembly).GetMethod("Set" + parts[1]);
                    setter.Invoke(null, new[] { target, Convert(attribute.Value, setter.GetParameters()[1].ParameterType) });
                }
                else if (type.GetEvent(name) != null)
                {
                    // An event is hooked to the component's handler of that name
                    EventInfo info = type.GetEvent(name);
                    MethodInfo handler = component.GetType().GetMethod(attribute.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    info.AddEventHandler(target, Delegate.CreateDelegate(info.EventHandlerType, component, handler));
                }
                else
                {
                    PropertyInfo property = type.GetProperty(name);
                    // Attribute text is converted as it stands, so markup extensions such as
                    // {StaticResource} or {Binding} are not evaluated here, unlike Silverlight's
                    // parser, which resolves them.
                    property.SetValue(target, Convert(attribute.Value, property.PropertyType));
                }
            }

            foreach (XElement child in element.Elements())
            {
                if (child.Name.LocalName.Contains("."))
                {
                    // A property element: its items go into the collection it holds, or become its value
                    PropertyInfo property = type.GetProperty(child.Name.LocalName.Split('.')[1]);
                    object holder = property.GetValue(target);
                    foreach (XElement item in child.Elements())
                    {
                        object value = Create(item, component, names, assembly);
                        if (holder is ResourceDictionary || holder is IList) AddContent(holder, value, item);
                        else property.SetValue(target, value);
                    }
                }
                else
                {
                    AddContent(target, Create(child, component, names, assembly), child);
                }
            }
        }

        /// <summary>
        /// Content is placed by a fixed list of parent types, whereas Silverlight uses each type's
        /// ContentProperty attribute.
        /// </summary>
        private static void AddContent(object parent, object child, XElement element)
        {
            if (parent is Panel) ((Panel)parent).Children.Add((UIElement)child);
            else if (parent is Border) ((Border)parent).Child = (UIElement)child;
            else if (parent is ContentControl) ((ContentControl)parent).Content = child;
            else if (parent is UserControl) ((UserControl)parent).Content = (UIElement)child;
            else if (parent is Storyboard) ((Storyboard)parent).Children.Add((Timeline)child);
            else if (parent is ResourceDictionary) ((ResourceDictionary)parent).Add((string)element.Attribute(KeyName) ?? (string)element.Attribute(NameName), child);
            else ((IList)parent).Add(child);
        }

        // Silverlight's own types by their name, or clr-namespace:Namespace;assembly=Assembly
        private static Type ResolveType(XName name, Assembly assembly)
        {
            string ns = name.NamespaceName;
            if (ns.StartsWith("clr-namespace:"))
            {
                string[] parts = ns.Substring("clr-namespace:".Length).Split(';');
                Assembly holder = parts.Length > 1 ? Assembly.Load(parts[1].Substring("assembly=".Length)) : assembly;
                return holder.GetType(parts[0] + "." + name.LocalName, true);
            }
            return typeof(UIElement).Assembly.GetTypes().First(t => t.IsPublic && t.Name == name.LocalName && t.Namespace.StartsWith("System.Windows"));
        }

        private static object Convert(string value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum) return Enum.Parse(type, value);
            if (type == typeof(object)) return value;
            if (type == typeof(Duration)) return new Duration(TimeSpan.Parse(value, CultureInfo.InvariantCulture));
            if (type == typeof(PropertyPath)) return new PropertyPath(value);
            if (type == typeof(GridLength))
            {
                if (value == "Auto") return GridLength.Auto;
                if (value.EndsWith("*")) return new GridLength(value == "*" ? 1 : double.Parse(value.TrimEnd('*'), CultureInfo.InvariantCulture), GridUnitType.Star);
                return new GridLength(double.Parse(value, CultureInfo.InvariantCulture));
            }
            if (type == typeof(Color))
            {
                // Named colors such as "Red" fail to parse in this stub, while Silverlight's XAML
                // accepts known color names.
                uint argb = uint.Parse(value.TrimStart('#'), NumberStyles.HexNumber);
                if (value.Length == 7) argb |= 0xFF000000;
                return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
            }
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
