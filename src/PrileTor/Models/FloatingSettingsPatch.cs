/*
 * Applies a JSON patch object to a `LocalState` and builds the payload that goes back out. `Apply`
 * maps "floating_window_enabled" and "font_family" onto state fields. It lets any other key
 * overwrite a matching entry in a serialized copy of the current settings, then re-parses that
 * copy with `ClientSettings.Parse`. `Payload` removes "schema_version" and the same client-local
 * keys that `Apply` refuses, so it only emits keys `Apply` accepts.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WELVORO.Windows.Models;

internal static class FloatingSettingsPatch
{
    public static LocalState Apply(JsonElement payload, LocalState state)
    {
        if (payload.ValueKind != JsonValueKind.Object) throw Wire.Invalid();
        // TAMPERING BOUNDARY: duplicate object names require policy plus patch in
        // the same decoder; JsonDocument.Parse would let the final value win.
        Wire.UniqueFields(payload);
        // The current settings serialized as a node supply the allowed key set for `ContainsKey`
        // and keep every unpatched key at its current value.
        var values = JsonSerializer.SerializeToNode(state.Settings, ClientSettings.Json)!.AsObject();
        // The patched values stay in locals, so a patch that throws midway leaves the input state
        // untouched.
        var floating = state.FloatingWindowEnabled;
        var font = state.FontFamily;
        foreach (var property in payload.EnumerateObject())
        {
            if (property.Name == "floating_window_enabled")
            {
                // Only JSON true or false passes; "true" as a string or 1 is rejected.
                if (property.Value.ValueKind is not JsonValueKind.True and not JsonValueKind.False) throw Wire.Invalid();
                floating = property.Value.GetBoolean();
            }
            else if (property.Name == "font_family")
            {
                font = Wire.Text(property.Value);
            }
            else if (property.Name != "schema_version" && !IsClientLocalOnly(property.Name) && values.ContainsKey(property.Name))
            {
                // TAMPERING BOUNDARY: key membership selects the schema-owned
                // value; its nested schema decides JSON types and failure.
                values[property.Name] = JsonNode.Parse(property.Value.GetRawText());
            }
            else throw Wire.Invalid();
        }
        // The font is checked even when the patch left it unchanged.
        ValidateFont(font);
        var settings = ClientSettings.Parse(JsonSerializer.SerializeToElement(values));
        return state with { Settings = settings, FloatingWindowEnabled = floating, FontFamily = font };
    }

    public static void ValidateFont(string value)
    {
        // TAMPERING BOUNDARY: fonts are closed client preference values. URLs,
        // controls and oversized names never reach WebView.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128 || value.Any(c =>
            char.IsControl(c) || c is '/' or '\\' or '@' or ':' or '#'))
            throw Wire.Invalid();
    }

    public static JsonElement Payload(LocalState state)
    {
        var values = JsonSerializer.SerializeToNode(state.Settings, ClientSettings.Json)!.AsObject();
        // These removals match `IsClientLocalOnly` plus "schema_version".
        values.Remove("schema_version"); values.Remove("follow_toggle_shortcut");
        values.Remove("hide_all_shortcut");
        values.Remove("hide_follow_shortcut");
        values.Remove("follow_degree_visible");
        values.Remove("hide_all_on_bottom_left_corner");
        values.Remove("follow_window_transparency");
        values.Remove("floating_window_transparency");
        values["floating_window_enabled"] = state.FloatingWindowEnabled;
        values["font_family"] = state.FontFamily;
        return JsonSerializer.SerializeToElement(values);
    }

    private static bool IsClientLocalOnly(string name) => name is "follow_toggle_shortcut" or "hide_all_shortcut" or "hide_follow_shortcut" or "follow_window_transparency" or "floating_window_transparency" or "follow_degree_visible" or "hide_all_on_bottom_left_corner";
}
