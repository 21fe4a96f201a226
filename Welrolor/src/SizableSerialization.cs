/*
 * Converts SizablePreset to and from JSON with Json.NET, writing $type names where runtime types
 * differ from declared ones. Before deserializing, every $type in the text is resolved against a
 * short list of assemblies and checked by IsAllowedType. Any unresolved or disallowed name aborts
 * with JsonSerializationException. A null preset, and null or empty text, both map to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Params = System.Collections.Generic.Dictionary<string, object>;

namespace Welrolor;

/// <summary>
/// Round-trip JSON for SizablePreset, with TypeNameHandling.Auto.
/// </summary>
public static class SizableSerialization
{
    /// <summary>
    /// Replace makes deserialization build new collections and objects instead of adding to ones a
    /// constructor already filled, so default list entries are not duplicated.
    /// </summary>
    static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
    {
        TypeNameHandling = TypeNameHandling.Auto,
        ObjectCreationHandling = ObjectCreationHandling.Replace
    };

    static readonly Assembly[] KnownAssemblies =
    {
        typeof(SizablePreset).Assembly,
        typeof(object).Assembly,
        typeof(Rhino.Geometry.Point3d).Assembly
    };

    public static string Serialize(SizablePreset preset)
        => preset == null ? null : JsonConvert.SerializeObject(preset, Formatting.None, Settings);

    public static SizablePreset Deserialize(string json)
    {
        if (string.IsNullOrEmpty(json))
            return null;
        // Parsing first lets the whole tree be checked before any object is created. Malformed
        // JSON throws here from JToken.Parse.
        EnsureKnownTypes(JToken.Parse(json));
        return JsonConvert.DeserializeObject<SizablePreset>(json, Settings);
    }

    static void EnsureKnownTypes(JToken token)
    {
        // A scalar root has no properties, and so no $type to check.
        if (token is not JContainer container)
            return;
        foreach (var prop in container.Descendants().OfType<JProperty>())
        {
            if (prop.Name != "$type")
                continue;
            // A non-string $type value becomes null and is rejected, leaving an empty name in the
            // message.
            var name = prop.Value.Type == JTokenType.String ? (string)prop.Value : null;
            if (name == null || !IsKnownType(name))
                throw new JsonSerializationException($"Type '{name}' is not supported in sizable presets.");
        }
    }

    static bool IsKnownType(string name)
    {
        // Assembly names resolve only against KnownAssemblies, by simple name and
        // case-insensitively, with mscorlib mapped to the core library. Because throwOnError is
        // false, an unresolved name gives null, which is rejected.
        var type = Type.GetType(
            name,
            an => KnownAssemblies.FirstOrDefault(a => string.Equals(a.GetName().Name, an.Name, StringComparison.OrdinalIgnoreCase))
                  ?? (string.Equals(an.Name, "mscorlib", StringComparison.OrdinalIgnoreCase) ? typeof(object).Assembly : null),
            null,
            false);
        return type != null && IsAllowedType(type);
    }

    static bool IsAllowedType(Type type)
    {
        // Arrays and closed generics are checked through their parts. For example, List<double>
        // passes because List<> is in System.Collections.Generic and double is primitive.
        if (type.IsArray)
            return IsAllowedType(type.GetElementType());
        if (type.IsGenericType && !type.IsGenericTypeDefinition)
            return IsAllowedType(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsAllowedType);
        // Types outside the core library are allowed. Within it, only the listed types and the
        // generic-collection namespace pass.
        if (type.Assembly != typeof(object).Assembly)
            return true;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
            || type == typeof(DateTime) || type == typeof(Guid) || type == typeof(TimeSpan)
            || type == typeof(Nullable<>) || type.Namespace == "System.Collections.Generic";
    }
}
