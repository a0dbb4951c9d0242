// Stand-in for the phone's run-time XAML loading (Application.LoadComponent): builds the element
// tree of a view into its component: elements, x:Name, event attributes hooked to the component's
// handlers, plain attribute values, {Binding} kept for display, resources and lifetime objects.
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Xml.Linq;

namespace System.Windows
{
    internal static class Xaml
    {
        internal const string x = "http://schemas.microsoft.com/winfx/2006/xaml";

        internal static void load(object component, XElement root)
        {
            fill(component, root, component, component as FrameworkElement);
        }

        static object build(XElement e, object root, FrameworkElement scope)
        {
            object o = Activator.CreateInstance(type(e, root));
            if (o is DataTemplate template)
            {
                template.markup = e.Elements().First();
                return o;
            }
            fill(o, e, root, scope);
            return o;
        }

        static void fill(object o, XElement e, object root, FrameworkElement scope)
        {
            foreach (XAttribute a in e.Attributes())
            {
                string name = a.Name.LocalName;
                if (a.IsNamespaceDeclaration || a.Name.NamespaceName == x && name != "Name")
                {
                    continue;
                }
                if (a.Name.NamespaceName == x)
                {
                    scope.names[a.Value] = (FrameworkElement)o;
                }
                else if (o.GetType().GetEvent(name) is EventInfo ev)
                {
                    MethodInfo handler = root.GetType().GetMethod(a.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    ev.AddEventHandler(o, handler.CreateDelegate(ev.EventHandlerType, root));
                }
                else if (a.Value.StartsWith("{Binding"))
                {
                    ((FrameworkElement)o).bindings[name] = new Data.Binding(a.Value);
                }
                else
                {
                    PropertyInfo p = o.GetType().GetProperty(name);
                    // Other markup extensions, such as {StaticResource}, are not resolved: an
                    // object property gets the raw text, and any other type goes through its
                    // TypeConverter. Silverlight's loader resolves them instead.
                    p.SetValue(o, p.PropertyType == typeof(object) ? a.Value : TypeDescriptor.GetConverter(p.PropertyType).ConvertFromInvariantString(a.Value));
                }
            }
            foreach (XElement c in e.Elements())
            {
                int dot = c.Name.LocalName.IndexOf('.');
                if (dot < 0)
                {
                    add(o, build(c, root, scope));
                    continue;
                }
                // A property element: <Owner.Property>, filled with its child elements.
                PropertyInfo p = o.GetType().GetProperty(c.Name.LocalName.Substring(dot + 1));
                foreach (XElement v in c.Elements())
                {
                    object child = build(v, root, scope);
                    if (p.GetValue(o) is IDictionary dictionary)
                    {
                        dictionary[(string)v.Attribute(XName.Get("Key", x))] = child;
                    }
                    else if (p.GetValue(o) is IList list)
                    {
                        list.Add(child);
                    }
                    else
                    {
                        p.SetValue(o, child);
                    }
                }
            }
        }

        static void add(object parent, object child)
        {
            switch (parent)
            {
                case Panel panel:
                    panel.Children.Add((UIElement)child);
                    break;
                case ItemsControl items:
                    items.Items.Add(child);
                    ((UIElement)child).parent = items;
                    break;
                case ContentControl content:
                    content.Content = child;
                    break;
            }
        }

        /// <summary>
        /// clr-namespace:NS;assembly=... names NS, looked up here and in the component's assembly;
        /// the presentation namespace holds the System.Windows controls.
        /// </summary>
        static Type type(XElement e, object root)
        {
            string ns = e.Name.NamespaceName;
            string[] namespaces = ns.StartsWith("clr-namespace:")
                ? new[] { ns.Substring(14).Split(';')[0] }
                : new[] { "System.Windows.Controls", "System.Windows", "System.Windows.Controls.Primitives" };
            Assembly[] assemblies = { typeof(Xaml).Assembly, root.GetType().Assembly };
            // An element whose type is in none of these namespaces and two assemblies throws
            // InvalidOperationException from First, where Silverlight raises XamlParseException.
            return namespaces.SelectMany(n => assemblies.Select(a => a.GetType(n + "." + e.Name.LocalName))).First(t => t != null);
        }
    }
}
