// Stand-in for the Dec library (not served by NuGet): decs read from XML files.
//
// <Decs>
//   <PlantDec decName="AshFarm_WheatPlant">          the element names the class (a mod's by full name)
//     <DaysToGrow>5</DaysToGrow>                     child elements set public fields or properties
//     <Harvest>AshFarm_WheatGrain</Harvest>          another dec, by name, resolved once all is read
//     <Renderer class="PlantRendererProps">...</Renderer>   props of a named class
//     <Craftables><li>AshFarm_Rope</li></Craftables>        lists and arrays
//     <Stats><MoveSpeed>1.2</MoveSpeed></Stats>              dictionaries: the child names the key,
//   </PlantDec>                                              or <li><key>..</key><value>..</value></li>
// </Decs>
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Dec
{
    /// <summary>
    /// A dec whose name is already taken silently replaces the earlier one, and no mode attribute
    /// is read; Dec by default reports a second dec of the same name.
    /// </summary>
    public static class Loader
    {
        /// <summary>Reads every file, then resolves the references between decs. Returns the decs read.</summary>
        public static List<Dec> Read(IEnumerable<string> files, Action<string> report)
        {
            var decs = new List<Dec>();
            var fixups = new List<Action>();
            foreach (var file in files)
            {
                XElement root;
                try { root = XElement.Load(file); }
                catch (Exception e) { report($"{Path.GetFileName(file)}: unreadable: {e.Message}"); continue; }
                foreach (var el in root.Elements())
                {
                    var type = TypeNamed(el.Name.LocalName);
                    var name = (string)el.Attribute("decName");
                    if (type == null || !typeof(Dec).IsAssignableFrom(type) || string.IsNullOrEmpty(name))
                    {
                        report($"{Path.GetFileName(file)}: <{el.Name.LocalName} decName=\"{name}\"> is not a dec class with a name");
                        continue;
                    }
                    var dec = (Dec)Activator.CreateInstance(type);
                    dec.DecName = name;
                    Fill(dec, el, fixups, report, name);
                    Database.Add(dec);
                    decs.Add(dec);
                }
            }
            foreach (var fix in fixups) fix();
            return decs;
        }

        /// <summary>Calls PostLoad on each dec with a reporter that logs under the dec's name.</summary>
        public static void PostLoad(IEnumerable<Dec> decs, Action<string> report)
        {
            foreach (var dec in decs)
            {
                try { dec.PostLoad(m => report($"{dec.DecName}: {m}")); }
                catch (Exception e) { report($"{dec.DecName}: PostLoad failed: {e}"); }
            }
        }

        private static readonly Dictionary<string, Type> Types = new();

        /// <summary>A class by full name, else by its simple name among every loaded assembly.</summary>
        public static Type TypeNamed(string name)
        {
            if (Types.TryGetValue(name, out var t)) return t;
            var all = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a =>
            {
                try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(x => x != null); }
            }).ToList();
            t = all.FirstOrDefault(x => x.FullName == name) ?? all.FirstOrDefault(x => x.Name == name && x.Namespace?.StartsWith("Ascent") == true);
            if (t != null) Types[name] = t;
            return t;
        }

        private static void Fill(object target, XElement el, List<Action> fixups, Action<string> report, string where)
        {
            foreach (var child in el.Elements())
            {
                var n = child.Name.LocalName;
                var field = target.GetType().GetField(n, BindingFlags.Public | BindingFlags.Instance);
                var prop = field == null ? target.GetType().GetProperty(n, BindingFlags.Public | BindingFlags.Instance) : null;
                var type = field?.FieldType ?? (prop?.CanWrite == true ? prop.PropertyType : null);
                if (type == null) { report($"{where}: no field {n} on {target.GetType().Name}"); continue; }
                Action<object> set = v => { if (field != null) field.SetValue(target, v); else prop.SetValue(target, v); };
                Value(child, type, set, fixups, report, $"{where}.{n}");
            }
        }

        /// <summary>Reads one value of a type and hands it to set, at once or once every dec is read.</summary>
        private static void Value(XElement el, Type type, Action<object> set, List<Action> fixups, Action<string> report, string where)
        {
            var text = el.HasElements ? null : el.Value.Trim();
            if (typeof(Dec).IsAssignableFrom(type))
            {
                fixups.Add(() =>
                {
                    var d = Database.Get(text);
                    if (d == null || !type.IsInstanceOfType(d)) report($"{where}: no {type.Name} named {text}");
                    else set(d);
                });
                return;
            }
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var item = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = el.Elements().ToList();
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(item));
                foreach (var _ in items) list.Add(item.IsValueType ? Activator.CreateInstance(item) : null);
                for (int i = 0; i < items.Count; i++)
                {
                    int at = i;
                    Value(items[i], item, v => list[at] = v, fixups, report, $"{where}[{i}]");
                }
                if (type.IsArray)
                    fixups.Add(() => { var arr = Array.CreateInstance(item, list.Count); list.CopyTo(arr, 0); set(arr); });
                else set(list);
                return;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var (kt, vt) = (type.GetGenericArguments()[0], type.GetGenericArguments()[1]);
                var dict = (IDictionary)Activator.CreateInstance(type);
                set(dict);
                foreach (var entry in el.Elements())
                {
                    var keyEl = entry.Name.LocalName == "li" ? entry.Element("key") : new XElement("key", entry.Name.LocalName);
                    var valEl = entry.Name.LocalName == "li" ? entry.Element("value") : entry;
                    object k = null, v = null;
                    Value(keyEl, kt, x => k = x, fixups, report, where);
                    Value(valEl, vt, x => v = x, fixups, report, $"{where}.{keyEl.Value}");
                    // Added once every dec is read, so a dec key or value has been resolved.
                    fixups.Add(() => { if (k != null) dict[k] = v; });
                }
                return;
            }
            if (text != null && Simple(text, type, out var simple)) { set(simple); return; }
            var cls = (string)el.Attribute("class");
            var concrete = cls != null ? TypeNamed(cls) : type;
            if (concrete == null || concrete.IsAbstract || concrete.IsInterface)
            {
                report($"{where}: no class to make for {type.Name}{(cls != null ? " (" + cls + ")" : "")}");
                return;
            }
            var obj = Activator.CreateInstance(concrete);
            Fill(obj, el, fixups, report, where);
            set(obj);
        }

        /// <summary>
        /// Text that does not parse as an int, float, double, bool or enum throws out of Read here
        /// and ends the whole load; Dec reports a bad value and keeps loading.
        /// </summary>
        private static bool Simple(string text, Type type, out object value)
        {
            var inv = CultureInfo.InvariantCulture;
            var t = Nullable.GetUnderlyingType(type) ?? type;
            value = null;
            if (t == typeof(string)) value = text;
            else if (t == typeof(int)) value = int.Parse(text, inv);
            else if (t == typeof(float)) value = float.Parse(text, inv);
            else if (t == typeof(double)) value = double.Parse(text, inv);
            else if (t == typeof(bool)) value = bool.Parse(text);
            else if (t.IsEnum) value = Enum.Parse(t, text);
            else if (t == typeof(Type)) value = TypeNamed(text);
            else if (t.Namespace == "Godot" && t.IsValueType)
            {
                // Vectors and colours: "(x, y, z)" or "x, y, z", given in the order of the constructor.
                var parts = text.Trim('(', ')').Split(',').Select(p => p.Trim()).ToArray();
                var ctor = t.GetConstructors().FirstOrDefault(c => c.GetParameters().Length == parts.Length
                    && c.GetParameters().All(p => p.ParameterType == typeof(float) || p.ParameterType == typeof(int)));
                if (ctor == null) return false;
                value = ctor.Invoke(ctor.GetParameters().Select((p, i) => p.ParameterType == typeof(int)
                    ? (object)int.Parse(parts[i], inv) : float.Parse(parts[i], inv)).ToArray());
            }
            else return false;
            return true;
        }
    }
}
