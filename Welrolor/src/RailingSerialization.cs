/*
 * Serialize writes the preset with the shared settings. Deserialize works in two passes over the
 * same text. First it parses the text into a JToken tree, and EnsureKnownTypes walks every "$type"
 * property in it. Each property is split into a type name and an assembly name, bound with the
 * default binder, and checked by IsKnownType. Only when every "$type" passes is the text handed to
 * Json.NET. So the type check always runs before any object is created.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Welrolor
{
    // JSON format of the railing preset file. Top-level is RailingPreset; nested
    // RailingSweep / RailingArray objects round-trip polymorphically.
    //   TypeNameHandling.Auto          - only emit $type when the runtime type differs from the declared type
    //   ObjectCreationHandling.Replace - always create new objects/collections instead of reusing the
    //                                    populated defaults
    // Every $type in a preset file must name a Welrolor type, or a collection / primitive built from them.
    public static class RailingSerialization
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            TypeNameHandling       = TypeNameHandling.Auto,
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public static string Serialize(RailingPreset preset)
        {
            return preset == null ? null : JsonConvert.SerializeObject(preset, Formatting.None, Settings);
        }

        private static readonly DefaultSerializationBinder TypeBinder = new DefaultSerializationBinder();

        public static RailingPreset Deserialize(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            // JToken.Parse throws on malformed text. LoadPreset catches that and returns null.
            EnsureKnownTypes(JToken.Parse(json));
            return JsonConvert.DeserializeObject<RailingPreset>(json, Settings);
        }

        private static void EnsureKnownTypes(JToken root)
        {
            // A root that is a bare value holds no properties, so there is nothing to check.
            if (!(root is JContainer container)) return;
            foreach (var prop in container.DescendantsAndSelf().OfType<JProperty>())
            {
                if (prop.Name != "$type") continue;
                if (prop.Value.Type != JTokenType.String)
                    throw new JsonSerializationException("Invalid $type value in railing preset.");
                string name = (string)prop.Value;
                // The assembly name follows the first comma outside brackets. For
                // "Welrolor.RailingSweep, Welrolor" the split is at index 21. For a generic name
                // like "System.Collections.Generic.List`1[[Welrolor.RailingSweep, Welrolor]],
                // mscorlib", the inner comma sits at depth 2 and is skipped.
                int split = AssemblySeparatorIndex(name);
                string typeName = split < 0 ? name.Trim() : name.Substring(0, split).Trim();
                string assemblyName = split < 0 ? null : name.Substring(split + 1).Trim();
                var type = TypeBinder.BindToType(assemblyName, typeName);
                if (!IsKnownType(type))
                    throw new JsonSerializationException($"Type '{name}' is not allowed in a railing preset.");
            }
        }

        private static int AssemblySeparatorIndex(string name)
        {
            int depth = 0;
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c == '[') depth++;
                else if (c == ']') depth--;
                else if (c == ',' && depth == 0) return i;
            }
            return -1;
        }

        private static bool IsKnownType(Type type)
        {
            // A name the binder resolves to null is rejected.
            if (type == null) return false;
            // Arrays and closed generics are accepted only when every part is accepted. For
            // example, List<RailingSweep> passes because its definition is in
            // System.Collections.Generic and its argument is in this assembly.
            if (type.IsArray) return IsKnownType(type.GetElementType());
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
                return IsKnownType(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsKnownType);
            if (type.Assembly == typeof(RailingPreset).Assembly) return true;
            // Types outside this assembly pass only as primitives, string, decimal or object, or
            // as a type in a System.Collections namespace.
            if (type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || type == typeof(object)) return true;
            var ns = type.Namespace;
            return ns != null && (ns == "System.Collections" || ns.StartsWith("System.Collections.", StringComparison.Ordinal));
        }
    }
}
