// Stand-in for the Unity engine's JsonUtility (see README.md): System.Text.Json over public fields only.
using System;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine;

public static class JsonUtility
{
    private static readonly JsonSerializerOptions s_compact = Make(false);
    private static readonly JsonSerializerOptions s_pretty = Make(true);

    private static JsonSerializerOptions Make(bool pretty)
    {
        var resolver = new DefaultJsonTypeInfoResolver();
        // Like the engine: fields only (public ones; System.Text.Json skips the rest), no properties.
        resolver.Modifiers.Add(info =>
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
                if (info.Properties[i].AttributeProvider is PropertyInfo) info.Properties.RemoveAt(i);
        });
        // Private fields marked SerializeField are neither written nor read, and public fields
        // marked NonSerialized still are, unlike Unity's JsonUtility, which honours both
        // attributes.
        return new JsonSerializerOptions
        {
            IncludeFields = true,
            WriteIndented = pretty,
            IndentSize = 4,
            TypeInfoResolver = resolver,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals | JsonNumberHandling.AllowReadingFromString,
        };
    }

    public static string ToJson(object obj, bool prettyPrint)
    {
        if (obj == null) return "";
        return JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? s_pretty : s_compact);
    }

    public static T FromJson<T>(string json)
    {
        object o = FromJson(json, typeof(T));
        return o == null ? default : (T)o;
    }

    public static object FromJson(string json, Type type)
    {
        if (string.IsNullOrEmpty(json)) return null;
        if (type == null) throw new ArgumentNullException(nameof(type));
        try
        {
            return JsonSerializer.Deserialize(json, type, s_compact);
        }
        catch (JsonException ex)
        {
            throw new ArgumentException("JSON parse error: " + ex.Message, ex);
        }
        catch (NotSupportedException ex)
        {
            throw new ArgumentException("JSON parse error: " + ex.Message, ex);
        }
    }
}
