/*
 * Strict readers for a JSON data contract. Each check throws the same JsonException when a value
 * has the wrong kind, a required field is missing or a key is unexpected. Get returns a default
 * element when the value is not an object or has no such property, so Text, Number and Array throw
 * on an absent field while OptionalText accepts one that is absent or null. UniqueFields and Keys
 * reject duplicate or extra property names before field values are read, and WelvoroProgress is
 * the record shape for a progress snapshot.
 */
using System.Text.Json;
namespace WELVORO.Windows.Models;
/// <summary>
/// Id accepts exactly 20 characters, each an ASCII digit or lowercase letter; null, uppercase or
/// any other length fails. Number accepts only integers that fit in a long, so 1.5 throws.
/// </summary>
internal static class Wire { public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower }; public static JsonException Invalid() => new("学习数据不符合 WELVORO 合同。"); public static JsonElement Get(JsonElement value, string name) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var result) ? result : default; public static string Text(JsonElement value) => value.ValueKind == JsonValueKind.String ? value.GetString()! : throw Invalid(); public static string Text(JsonElement value, string name) => Text(Get(value, name)); public static string? OptionalText(JsonElement value, string name) { var item = Get(value, name); return item.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : Text(item); } public static long Number(JsonElement value, string name) { var item = Get(value, name); return item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out var result) ? result : throw Invalid(); } public static bool Id(string? value) => value?.Length == 20 && value.All(c => char.IsAsciiDigit(c) || char.IsAsciiLetterLower(c)); public static JsonElement[] Array(JsonElement value) => value.ValueKind == JsonValueKind.Array ? [.. value.EnumerateArray()] : throw Invalid();
    /// <summary>True when the value is an object that holds the name.</summary>
    public static bool Has(JsonElement value, string name) => Get(value, name).ValueKind != JsonValueKind.Undefined;
    /// <summary>
    /// Walks objects and arrays at every depth and throws if any object repeats a property name
    /// under ordinal comparison. For example, {"a":{"b":1,"b":2}} throws, because JsonElement keeps
    /// both copies.
    /// </summary>
    public static void UniqueFields(JsonElement value) { if (value.ValueKind == JsonValueKind.Object) { var properties = value.EnumerateObject().ToArray(); if (properties.Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() != properties.Length) throw Invalid(); foreach (var property in properties) UniqueFields(property.Value); } else if (value.ValueKind == JsonValueKind.Array) foreach (var item in value.EnumerateArray()) UniqueFields(item); }
    /// <summary>
    /// Requires an object whose key set is exact: every required name is present, no name falls
    /// outside required plus optional, and no name repeats. With required ["a"] and optional ["b"],
    /// {"a":1,"c":2} throws because of c.
    /// </summary>
    public static void Keys(JsonElement value, string[] required, string[]? optional = null) { if (value.ValueKind != JsonValueKind.Object) throw Invalid(); var names = value.EnumerateObject().Select(p => p.Name).ToArray(); if (names.Distinct().Count() != names.Length || required.Except(names).Any() || names.Except(required.Concat(optional ?? [])).Any()) throw Invalid(); } }
internal sealed record WelvoroProgress(int SchemaVersion, string ReportId, long SelectionRevision, string BatchRequestId, string? CurrentItemId, int CurrentIndex, long ProgressSequence);
