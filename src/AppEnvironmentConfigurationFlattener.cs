using System.Text.Json;
using B3.Configuration.Core;

namespace B3.Configuration.Client;

/// <summary>
/// Walks an AppEnvironmentConfiguration as JSON and produces flat "Section:Key" entries
/// so that applications can read them via services.Configure&lt;TOptions&gt;(... "Section").
/// </summary>
internal static class AppEnvironmentConfigurationFlattener
{
    /// <summary>
    /// Matched case-insensitively. Only an object-valued Sections property is lifted to the root.
    /// Any other value is prefixed like a normal property.
    /// </summary>
    private const string RootOverlayProperty = "Sections";

    /// <summary>
    /// Keys are compared case-insensitively; when two properties differ only by case,
    /// the later occurrence wins.
    /// </summary>
    public static IDictionary<string, string?> Flatten(AppEnvironmentConfiguration configuration, string sectionPrefix)
    {
        // With an empty sectionPrefix, a Sections entry Foo and a top-level property Foo both map
        // to "Foo", and whichever comes later wins.
        var result = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // Keys come from the serialised property names, so renaming a model property or its JSON
        // name changes the configuration key.
        var serialised = JsonSerializer.SerializeToElement(configuration);

        // The dedicated "Sections" overlay is a reserved property of the serialised
        // configuration and holds arbitrary custom sections — those sections are
        // exposed as top-level IConfiguration sections, NOT nested under the prefix.
        if (serialised.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in serialised.EnumerateObject())
            {
                if (string.Equals(property.Name, RootOverlayProperty, StringComparison.OrdinalIgnoreCase)
                    && property.Value.ValueKind == JsonValueKind.Object)
                {
                    foreach (var section in property.Value.EnumerateObject())
                        Walk(section.Name, section.Value, result);
                }
                else
                {
                    // e.g. prefix B3Configuration and property Foo give B3Configuration:Foo.
                    Walk(Combine(sectionPrefix, property.Name), property.Value, result);
                }
            }
        }
        else
        {
            // A non-object root is stored under the prefix itself.
            Walk(sectionPrefix, serialised, result);
        }

        return result;
    }

    private static void Walk(string prefix, JsonElement element, IDictionary<string, string?> result)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                    Walk(Combine(prefix, property.Name), property.Value, result);
                break;

            // Arrays use zero-based index segments, e.g. Items:0 and Items:1, which the
            // configuration binder reads as list elements.
            case JsonValueKind.Array:
                var index = 0;
                foreach (var item in element.EnumerateArray())
                    Walk(Combine(prefix, (index++).ToString()), item, result);
                break;

            // Undefined and Null are both stored as an explicit null entry.
            case JsonValueKind.Undefined:
            case JsonValueKind.Null:
                result[prefix] = null;
                break;

            case JsonValueKind.String:
                result[prefix] = element.GetString();
                break;

            case JsonValueKind.True:
                // "True"/"False" parse back to bool through the configuration binder.
                result[prefix] = bool.TrueString;
                break;

            case JsonValueKind.False:
                result[prefix] = bool.FalseString;
                break;

            default:
                // Numbers keep their exact JSON text, e.g. 1.50 stays "1.50", so no floating-point
                // round trip occurs.
                result[prefix] = element.GetRawText();
                break;
        }
    }

    /// <summary>
    /// An empty prefix yields the bare key, so no key starts with a colon.
    /// </summary>
    private static string Combine(string prefix, string key)
        => string.IsNullOrEmpty(prefix) ? key : $"{prefix}:{key}";
}
