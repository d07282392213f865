using System.Text.Json;

namespace PelroTro.Diagnostics.Diagnostics;

public static partial class DiagnosticRedactor
{
    /// <summary>Redacts one metadata value: text is cleaned, nested objects and sequences are bounded and cleaned by key.</summary>
    private static object? RedactValue(object? value) => value switch
    {
        null => null,
        string text => RedactText(text),
        bool or byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal => value,
        Enum enumValue => enumValue.ToString(),
        JsonElement element => Clean(element, 0),
        _ => Clean(JsonSerializer.SerializeToElement(value, value.GetType()), 0)
    };
}
