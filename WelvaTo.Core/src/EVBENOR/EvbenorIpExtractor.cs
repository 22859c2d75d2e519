using System.Text.Json;

namespace WelvaTo.Core.EVBENOR;

/// <summary>
/// Extracts IP address strings from EVBENOR PowerShell JSON output.
/// EVBENOR returns IPAddress objects which PowerShell (and thus ConvertTo-Json) serializes
/// in different shapes: a plain string, an object with an "IPAddressToString" member,
/// or — for the multi-valued property — a collection of such values.
/// </summary>
public static class EvbenorIpExtractor
{
    /// <summary>
    /// Extracts a single IP address string from a JSON element.
    /// Handles: plain string and {"IPAddressToString":"x"}, with case-insensitive property name.
    /// </summary>
    public static string GetIpString(JsonElement elem)
    {
        if (elem.ValueKind == JsonValueKind.String)
            return elem.GetString() ?? "";

        if (elem.ValueKind == JsonValueKind.Object)
        {
            // The exact-case lookup is tried first; the scan below covers other casings such as
            // "ipaddresstostring".
            if (elem.TryGetProperty("IPAddressToString", out var s) && s.ValueKind == JsonValueKind.String)
                return s.GetString() ?? "";

            foreach (var prop in elem.EnumerateObject())
            {
                if (string.Equals(prop.Name, "IPAddressToString", StringComparison.OrdinalIgnoreCase)
                    && prop.Value.ValueKind == JsonValueKind.String)
                    return prop.Value.GetString() ?? "";
            }
        }

        // Numbers, booleans, arrays, null and objects without a string IPAddressToString all give
        // "".
        return "";
    }

    /// <summary>
    /// Extracts a list of IP address strings from a JSON element.
    /// Handles: JSON array of strings or objects, single string and single object.
    ///
    /// <paramref name="name"/> is matched case-insensitively so the multi-valued
    /// "Ips" key still resolves with different casing (e.g. "IPs").
    /// </summary>
    public static List<string> GetIpList(JsonElement e, string name)
    {
        var result = new List<string>();
        // Anything that is not a JSON object has no properties, so the result is an empty list.
        if (e.ValueKind != JsonValueKind.Object)
            return result;

        var val = default(JsonElement);
        bool found = false;

        // Exact, fast path.
        if (e.TryGetProperty(name, out val))
        {
            found = true;
        }

        // Case-insensitive fallback (TryGetProperty is case-sensitive).
        if (!found)
        {
            // The first property that matches ignoring case wins if several casings exist.
            foreach (var prop in e.EnumerateObject())
            {
                if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    val = prop.Value;
                    found = true;
                    break;
                }
            }
        }

        // A missing, null or undefined property gives an empty list rather than an error.
        if (!found || val.ValueKind == JsonValueKind.Null || val.ValueKind == JsonValueKind.Undefined)
            return result;

        if (val.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in val.EnumerateArray())
            {
                var ipStr = GetIpString(item);
                if (!string.IsNullOrWhiteSpace(ipStr))
                    result.Add(ipStr);
            }
        }
        else
        {
            // Single value: GetIpString returns "" for anything it can't recognise,
            // so a non-empty result is unambiguous.
            var ipStr = GetIpString(val);
            if (!string.IsNullOrWhiteSpace(ipStr))
                result.Add(ipStr);
        }

        return result;
    }
}
