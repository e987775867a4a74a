// Stand-in for Xamarin.Forms.Xaml: loads a page's XAML (embedded resource) at run time for the InitializeComponent()
// that XamlG.targets generates: elements become stand-in objects, attributes are converted, events joined to the page's methods.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Xamarin.Forms.Xaml
{
    public static class XamlLoader
    {
        const string FormsNs = "http://xamarin.com/schemas/2014/forms";
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2009/xaml";

        public static Dictionary<string, object> Load(object root, Type type)
        {
            var names = new Dictionary<string, object>();
            Fill(root, FindXaml(type), root, names);
            return names;
        }

        static XElement FindXaml(Type type)
        {
            foreach (var r in type.Assembly.GetManifestResourceNames().Where(n => n.EndsWith(".xaml")))
            {
                using var s = type.Assembly.GetManifestResourceStream(r);
                var x = XDocument.Load(s).Root;
                if ((string)x.Attribute(X + "Class") == type.FullName) return x;
            }
            throw new InvalidOperationException("no embedded XAML with x:Class=" + type.FullName);
        }

        static PropertyInfo Prop(Type t, string name) =>
            t.GetProperties().FirstOrDefault(p => p.Name == name) ?? throw new InvalidOperationException(t.Name + " has no property " + name);

        static void Fill(object obj, XElement x, object root, Dictionary<string, object> names)
        {
            foreach (var a in x.Attributes())
            {
                string name = a.Name.LocalName;
                if (a.IsNamespaceDeclaration) continue;
                if (a.Name.Namespace == X)
                {
                    if (name == "Name") { names[a.Value] = obj; if (obj is Element e) e.StyleId = a.Value; }
                    continue;
                }
                // Attached properties such as Grid.Row and markup extensions such as {Binding} or
                // {StaticResource} are dropped, where the Xamarin.Forms loader applies them.
                if (name.Contains('.') || a.Value.StartsWith("{")) continue;  // attached properties, markup extensions
                var ev = obj.GetType().GetEvent(name);
                if (ev != null)
                {
                    var m = root.GetType().GetMethod(a.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    ev.AddEventHandler(obj, Delegate.CreateDelegate(ev.EventHandlerType, root, m));
                    continue;
                }
                var p = Prop(obj.GetType(), name);
                p.SetValue(obj, Convert(a.Value, p.PropertyType));
            }
            foreach (var c in x.Elements())
            {
                int dot = c.Name.LocalName.IndexOf('.');
                if (dot < 0) { Add(obj, Create(c, root, names)); continue; }
                var p = Prop(obj.GetType(), c.Name.LocalName.Substring(dot + 1));  // property element, e.g. <CachedImage.GestureRecognizers>
                foreach (var v in c.Elements())
                {
                    var child = Create(v, root, names);
                    if (p.GetValue(obj) is IList list) list.Add(child); else p.SetValue(obj, child);
                }
            }
        }

        static object Create(XElement x, object root, Dictionary<string, object> names)
        {
            var o = Activator.CreateInstance(Resolve(x.Name, root));
            Fill(o, x, root, names);
            return o;
        }

        static Type Resolve(XName name, object root)
        {
            string ns = name.NamespaceName;
            string clr = ns == FormsNs ? "Xamarin.Forms" : ns.StartsWith("clr-namespace:") ? ns.Substring(14).Split(';')[0] : ns;
            var asms = new[] { typeof(XamlLoader).Assembly, root.GetType().Assembly }.Concat(AppDomain.CurrentDomain.GetAssemblies());
            return asms.Select(a => a.GetType(clr + "." + name.LocalName)).FirstOrDefault(t => t != null)
                ?? throw new InvalidOperationException("unknown XAML element " + name);
        }

        /// <summary>
        /// Only Layout, ContentPage and ScrollView can take child elements here; any other parent
        /// throws, where Xamarin.Forms would use the type's content property.
        /// </summary>
        static void Add(object parent, object child)
        {
            switch (parent)
            {
                case Layout l: l.Children.Add((View)child); break;
                case ContentPage p: p.Content = (View)child; break;
                case ScrollView s: s.Content = (View)child; break;
                default: throw new InvalidOperationException(parent.GetType().Name + " takes no content");
            }
        }

        static object Convert(string s, Type t)
        {
            var ci = CultureInfo.InvariantCulture;
            if (t == typeof(string)) return s;
            if (t == typeof(Color)) return Color.FromHex(s);
            if (t == typeof(LayoutOptions)) return typeof(LayoutOptions).GetField(s).GetValue(null);
            if (t == typeof(ImageSource)) return (ImageSource)s;
            if (t.IsEnum) return Enum.Parse(t, s);
            if (t == typeof(Thickness))
            {
                var v = s.Split(',').Select(n => double.Parse(n, ci)).ToArray();
                return v.Length == 1 ? new Thickness(v[0]) : v.Length == 2 ? new Thickness(v[0], v[1]) : new Thickness(v[0], v[1], v[2], v[3]);
            }
            return System.Convert.ChangeType(s, t, ci);
        }
    }
}
