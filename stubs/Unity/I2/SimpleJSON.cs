// Stand-in for I2 Localization's SimpleJSON: JSON.Parse really parses (System.Text.Json underneath); a missing key reads as empty.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace I2.Loc.SimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string text)
        {
            using JsonDocument document = JsonDocument.Parse(text);
            return new JSONNode(document.RootElement.Clone());
        }
    }

    public class JSONNode
    {
        private readonly JsonElement? element;

        internal JSONNode(JsonElement? element) => this.element = element;

        public JSONNode this[string key] =>
            new JSONNode(element?.ValueKind == JsonValueKind.Object && element.Value.TryGetProperty(key, out JsonElement child) ? child : null);

        public JSONNode this[int index] =>
            new JSONNode(element?.ValueKind == JsonValueKind.Array && index >= 0 && index < element.Value.GetArrayLength() ? element.Value[index] : null);

        public string Value => element?.ValueKind switch
        {
            null or JsonValueKind.Null => "",
            JsonValueKind.String => element.Value.GetString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => element.Value.GetRawText(),
        };

        public int Count => element?.ValueKind switch
        {
            JsonValueKind.Array => element.Value.GetArrayLength(),
            JsonValueKind.Object => element.Value.EnumerateObject().Count(),
            _ => 0,
        };

        public bool AsBool => bool.TryParse(Value, out bool value) ? value : !string.IsNullOrEmpty(Value);
        public int AsInt => int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
        public float AsFloat => float.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : 0f;
        /// <summary>
        /// Any node reads as itself here; SimpleJSON gives null for a node that is not an array.
        /// </summary>
        public JSONNode AsArray => this;

        public IEnumerable<JSONNode> Childs => element?.ValueKind switch
        {
            JsonValueKind.Array => element.Value.EnumerateArray().Select(e => new JSONNode(e)).ToList(),
            JsonValueKind.Object => element.Value.EnumerateObject().Select(p => new JSONNode(p.Value)).ToList(),
            _ => Enumerable.Empty<JSONNode>(),
        };

        public override string ToString() => element?.GetRawText() ?? "";
    }
}
