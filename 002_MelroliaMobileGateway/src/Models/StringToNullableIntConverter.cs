using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melrolia.MobileGateway.Models;

/// <summary>
/// Reads an id sent as a number or as a string; an empty or unparsable string reads as null.
/// </summary>
public sealed class StringToNullableIntConverter : JsonConverter<int?>
{
    public override int? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number) return reader.GetInt32();
        if (reader.TokenType == JsonTokenType.String && int.TryParse(reader.GetString(), out var value)) return value;
        return null;
    }

    public override void Write(Utf8JsonWriter writer, int? value, JsonSerializerOptions options)
    {
        if (value.HasValue) writer.WriteNumberValue(value.Value);
        else writer.WriteNullValue();
    }
}
