// Stands in for Unity's prefab and scene files: reads the JSON layout files described here (and in notes/LAYOUT.md).
//
// PREFAB file (<Name>.json): one object node.  SCENE file (<Scene>.json): a JSON array of root object nodes.
// Object node (every key optional):
//   "name": "Panel", "tag": "MapObject", "layer": 13, "active": false,
//   "position": [x, y, z], "euler": [x, y, z], "scale": [x, y, z]          (local)
//   "components": [ { "TypeName": { "field": value, ... } }, ... ]         (in order; "enabled": false disables a Behaviour)
//   "children": [ node, ... ]
//   "prefab": "Sub/Window"  (+ optional "bundle": "prefabs"): this node is that layout file, built in place (nested
//        prefab); the path is relative to this file's folder, or to AssetBundles/<bundle>/. Keys given beside it apply
//        to the nested root: name, tag, layer, active, position, euler, scale override; components listed are set on
//        the nested root's own (or added); children are added.
// A "Transform" or "RectTransform" entry sets the object's transform (RectTransform replaces the Transform).
// A component type already added by [RequireComponent] is set in place rather than added twice.
// Type names: full name (Namespace.Outer+Inner) or short name when unique among the components (or, after "type",
// the UnityEngine.Objects) of Assembly-CSharp and the stand-ins.
// Field values (public and [SerializeField] fields as Unity serializes them; the stand-in's own types also by
// settable property name):
//   numbers, strings, true/false; enums by name ("A, B" for flags) or number;
//   structs/classes: { "field": value } or, for a struct, an array of its fields in order ([x, y, z], [r, g, b, a]);
//     a Color may also be "#RRGGBB" or "#RRGGBBAA";
//   arrays and List<T>: [ ... ];
//   object of the same file: "Path/To/Obj" or { "path": "Path/To/Obj" } (+ "type": "Comp" for a component of
//     another type than the field's); from the file's root ("" is the root; in a scene the path starts with a root's
//     name), or else from the object holding the component;
//   asset: { "bundle": "sounds", "asset": "Click" } or { "resources": "CommonObjects" } (+ optional "type");
//   a UnityEvent (any field deriving from UnityEventBase): [ { "target": "Path", "type": "Comp", "method": "OnClick",
//     "arg": 3 } ] — persistent listeners; "arg" (int/float/string/bool or an object reference) is converted to the
//     method's one parameter; without "arg" a method without parameters is called, or one taking the event's own
//     arguments (dynamic). Without "type" the target is the GameObject itself.
// Fields not written keep their initial values; like Unity's serializer, null strings, collections and serializable
// classes become "", empty and new instances.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class Layout
    {
        class Work { public Component target; public JsonElement fields; public GameObject root; public string file; }

        class Ctx
        {
            public readonly List<Work> work = new List<Work>();
            public readonly List<GameObject> sceneRoots = new List<GameObject>();
        }

        static readonly JsonDocumentOptions options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        static JsonElement Parse(string file)
        {
            try { return JsonDocument.Parse(File.ReadAllText(file), options).RootElement; }
            catch (JsonException e) { throw new FormatException(file + ": " + e.Message, e); }
        }

        internal static GameObject LoadPrefab(string file)
        {
            var ctx = new Ctx();
            var root = Build(Parse(file), null, ctx, file, null, true);
            Finish(ctx);
            return root;
        }

        /// <summary>Builds a scene's roots outside the world (Engine.OpenScene puts them in).</summary>
        internal static List<GameObject> LoadScene(string file)
        {
            var ctx = new Ctx();
            foreach (var node in Parse(file).EnumerateArray())
                ctx.sceneRoots.Add(Build(node, null, ctx, file, null, false));
            Finish(ctx);
            return ctx.sceneRoots;
        }

        internal static string FindScene(string name)
        {
            foreach (var dir in Host.SceneFolders)
            {
                string f = Path.Combine(dir, name + ".json");
                if (File.Exists(f)) return f;
            }
            return null;
        }

        // short names count only among types deriving from baseType (components, or UnityEngine.Object for references)
        static Type ResolveType(string name, Type baseType, string file)
        {
            string key = name + "|" + baseType.Name;
            if (types.TryGetValue(key, out var t)) return t;
            var found = new List<Type>();
            foreach (var a in new[] { Host.GameAssembly, Ser.standIn })
                if (a != null)
                    foreach (var x in a.GetTypes())
                        if (!baseType.IsAssignableFrom(x)) continue;
                        else if (x.FullName == name || x.FullName.Replace('+', '.') == name) { found.Clear(); found.Add(x); goto done; }
                        else if (x.Name == name) found.Add(x);
            done:
            if (found.Count != 1) throw new FormatException(file + ": " + (found.Count == 0 ? "unknown type " : "ambiguous type name (give the full name) ") + name);
            return types[key] = found[0];
        }

        static string Str(JsonElement e, string key) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) ? v.GetString() : null;

        static GameObject Build(JsonElement node, Transform parent, Ctx ctx, string file, GameObject root, bool newFile)
        {
            GameObject go;
            string prefab = Str(node, "prefab");
            if (prefab != null)
            {
                string bundle = Str(node, "bundle");
                string sub = bundle != null ? AssetFiles.Find(AssetFiles.BundleDir(bundle), prefab, true)
                                            : Path.Combine(Path.GetDirectoryName(file), prefab + ".json");
                if (sub == null || !File.Exists(sub)) throw new FileNotFoundException(file + ": no layout file for prefab " + prefab, sub);
                go = Build(Parse(sub), parent, ctx, sub, null, true);
            }
            else
            {
                go = new GameObject("GameObject", true);
                if (parent != null) { go.transform.m_parent = parent; parent.m_children.Add(go.transform); }
            }
            if (newFile) root = go;
            foreach (var p in node.EnumerateObject())
                switch (p.Name)
                {
                    case "name": go.m_name = p.Value.GetString(); break;
                    case "tag": go.tag = p.Value.GetString(); break;
                    case "layer": go.layer = p.Value.GetInt32(); break;
                    case "active": go.m_active = p.Value.GetBoolean(); break;
                    case "position": go.transform.m_pos = (Vector3)Value(p.Value, typeof(Vector3), null, file); break;
                    case "euler": go.transform.m_rot = Quaternion.Euler((Vector3)Value(p.Value, typeof(Vector3), null, file)); break;
                    case "scale": go.transform.m_scale = (Vector3)Value(p.Value, typeof(Vector3), null, file); break;
                    case "prefab": case "bundle": case "components": case "children": break;
                    default: throw new FormatException(file + ": unknown key " + p.Name);
                }
            if (node.TryGetProperty("components", out var comps))
            {
                var listed = new List<Component>();
                foreach (var entry in comps.EnumerateArray())
                    foreach (var p in entry.EnumerateObject())
                    {
                        Type t = ResolveType(p.Name, typeof(Component), file);
                        Component c = go.GetComponent(t);
                        if (t == typeof(RectTransform) && !(go.transform is RectTransform)) c = go.transform.ToRect();
                        if (c == null || listed.Contains(c)) c = go.AddComponent(t);
                        listed.Add(c);
                        ctx.work.Add(new Work { target = c, fields = p.Value, root = root, file = file });
                    }
            }
            if (node.TryGetProperty("children", out var children))
                foreach (var child in children.EnumerateArray())
                    Build(child, go.transform, ctx, file, root, false);
            return go;
        }

        // fields are set once every object of the file exists, so that any path resolves
        static void Finish(Ctx ctx)
        {
            foreach (var w in ctx.work)
            {
                if (w.fields.ValueKind == JsonValueKind.Object)
                    foreach (var p in w.fields.EnumerateObject())
                    {
                        if (p.Name == "enabled" && w.target is Behaviour b) { b.m_enabled = p.Value.GetBoolean(); continue; }
                        SetMember(w.target, p.Name, p.Value, new Scope { ctx = ctx, root = w.root, self = w.target.m_go }, w.file);
                    }
                if (!(w.target is Transform)) Ser.FillNulls(w.target, 0);
            }
        }

        class Scope { public Ctx ctx; public GameObject root, self; }

        static void SetMember(object target, string name, JsonElement v, Scope scope, string file)
        {
            Type tt = target.GetType();
            foreach (var f in Ser.Fields(tt))
                if (f.Name == name) { f.SetValue(target, Value(v, f.FieldType, scope, file)); return; }
            var prop = tt.Assembly == Ser.standIn ? tt.GetProperty(name, BindingFlags.Instance | BindingFlags.Public) : null;
            if (prop != null && prop.CanWrite) { prop.SetValue(target, Value(v, prop.PropertyType, scope, file)); return; }
            throw new FormatException(file + ": " + tt.Name + " has no serialized field " + name);
        }

        static object Value(JsonElement v, Type t, Scope scope, string file)
        {
            if (v.ValueKind == JsonValueKind.Null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (typeof(Object).IsAssignableFrom(t)) return Ref(v, t, scope, file);
            if (t == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
            if (t == typeof(bool)) return v.GetBoolean();
            if (t.IsEnum)
                return v.ValueKind == JsonValueKind.String ? Enum.Parse(t, v.GetString().Replace('|', ','), true) : Enum.ToObject(t, v.GetInt64());
            if (t == typeof(float)) return v.GetSingle();
            if (t == typeof(double)) return v.GetDouble();
            if (t.IsPrimitive) return Convert.ChangeType(v.GetInt64(), t);
            if (typeof(UnityEventBase).IsAssignableFrom(t)) return Event(v, t, scope, file);
            if (Ser.IsCollection(t))
            {
                var e = Ser.ElementType(t);
                var items = new List<object>();
                foreach (var x in v.EnumerateArray()) items.Add(Value(x, e, scope, file));
                return Ser.MakeCollection(t, items);
            }
            if (t == typeof(Color) && v.ValueKind == JsonValueKind.String)
            {
                string s = v.GetString().TrimStart('#');
                float C(int i) => i + 2 <= s.Length ? Convert.ToInt32(s.Substring(i, 2), 16) / 255f : 1f;
                return new Color(C(0), C(2), C(4), C(6));
            }
            object obj = Ser.New(t);
            if (v.ValueKind == JsonValueKind.Array)
            {
                var fields = Ser.Fields(t);
                int i = 0;
                foreach (var x in v.EnumerateArray()) { fields[i].SetValue(obj, Value(x, fields[i].FieldType, scope, file)); i++; }
            }
            else
                foreach (var p in v.EnumerateObject()) SetMember(obj, p.Name, p.Value, scope, file);
            return obj;
        }

        static GameObject FindPath(string path, Scope scope, string file)
        {
            Transform found = null;
            if (scope.root != null)
                found = path == "" || path == "." ? scope.root.transform : scope.root.transform.Find(path);
            else
            {
                int i = path.IndexOf('/');
                string first = i < 0 ? path : path.Substring(0, i);
                foreach (var r in scope.ctx.sceneRoots)
                    if (r.m_name == first) { found = i < 0 ? r.transform : r.transform.Find(path.Substring(i + 1)); if (found != null) break; }
            }
            if (found == null && path != "") found = scope.self.transform.Find(path);
            if (found == null) throw new FormatException(file + ": no object at path '" + path + "'");
            return found.m_go;
        }

        static Object Ref(JsonElement v, Type t, Scope scope, string file)
        {
            string typeName = Str(v, "type");
            Type want = typeName != null ? ResolveType(typeName, typeof(Object), file) : t;
            string path = v.ValueKind == JsonValueKind.String ? v.GetString() : Str(v, "path") ?? Str(v, "target");
            Object result;
            if (path != null)
            {
                var go = FindPath(path, scope, file);
                if (want == typeof(GameObject) || want == typeof(Object)) result = go;
                else result = go.GetComponent(want) ?? throw new FormatException(file + ": no " + want.Name + " on '" + path + "'");
            }
            else if (Str(v, "bundle") != null)
                result = AssetFiles.Load(AssetFiles.BundleDir(Str(v, "bundle")), Str(v, "asset"), want);
            else if (Str(v, "resources") != null)
                result = AssetFiles.Load(AssetFiles.ResourcesDir, Str(v, "resources"), want);
            else throw new FormatException(file + ": not an object reference: " + v.GetRawText());
            if (result != null && !t.IsInstanceOfType(result)) throw new FormatException(file + ": " + result + " is no " + t.Name);
            return result;
        }

        static object Event(JsonElement v, Type t, Scope scope, string file)
        {
            var ev = (UnityEventBase)Ser.New(t);
            foreach (var call in v.EnumerateArray())
            {
                var target = Ref(call, typeof(Object), scope, file);
                string method = Str(call, "method");
                bool hasArg = call.TryGetProperty("arg", out var argJson);
                object arg = null;
                if (hasArg)
                {
                    Type p = UnityEventBase.OneArgument(target.GetType(), method)
                             ?? throw new FormatException(file + ": no method " + target.GetType().Name + "." + method + " with one argument");
                    arg = Value(argJson, p, scope, file);
                }
                ev.AddPersistentListener(target, method, arg, hasArg);
            }
            return ev;
        }
    }
}
