/*
 * The one JSON form every NetDoctor output shares: the command line's --json lines, the exported
 * report and the redactor's copy of a report. Names are camelCase, enums are written by name, and
 * each document is one line; Options reads back what Serialize writes, so a DiagnosticReport makes
 * the round trip with its required members and enums intact.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NetDoctor.Core;

/// <summary>The serializer settings shared by every JSON NetDoctor writes or reads back.</summary>
public static class NetDoctorJson
{
    /// <summary>
    /// Nulls are written rather than left out, because a required member must be present to be read
    /// back.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>One JSON document on a single line.</summary>
    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);
}
