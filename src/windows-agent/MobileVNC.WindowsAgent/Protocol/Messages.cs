/*
 * Defines the error code and severity enums, plus JSON converters that write each member as a
 * fixed snake_case string and read that string back. The JsonConverter attribute on each enum
 * makes System.Text.Json use these converters wherever the enum is serialized. An unknown string
 * on read, or an undefined numeric value on write, throws JsonException rather than falling back
 * to a default. The Read and Write tables must stay in step: a new member needs an arm in both
 * switches.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MobileVNC.WindowsAgent.Protocol;

/// <summary>
/// Enum FFI (§22.14) — maps to Kotlin @SerialName values.
/// All enums use snake_case string values matching Kotlin's @SerialName.
/// </summary>
[JsonConverter(typeof(ErrorCodeConverter))]
public enum ErrorCode
{
    /// <summary>
    /// Only the string form reaches the wire, so reordering members does not change the JSON.
    /// </summary>
    AXElementStale,
    AXActionFailed,
    AXPermissionRevoked,
    CapturePermissionRevoked,
    WindowNotFound,
    InputInjectionFailed,
    SessionTimeout,
    InternalError,
    DisplayLost,
    ClipboardTooLarge
}

[JsonConverter(typeof(ErrorSeverityConverter))]
public enum ErrorSeverity
{
    Info,
    Warning,
    Error,
    Critical
}

internal sealed class ErrorCodeConverter : JsonConverter<ErrorCode>
{
    public override ErrorCode Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null gives null, which matches no arm and throws. A number token makes GetString
        // itself throw InvalidOperationException.
        var str = reader.GetString();
        return str switch
        {
            "ax_element_stale" => ErrorCode.AXElementStale,
            "ax_action_failed" => ErrorCode.AXActionFailed,
            "ax_permission_revoked" => ErrorCode.AXPermissionRevoked,
            "capture_permission_revoked" => ErrorCode.CapturePermissionRevoked,
            "window_not_found" => ErrorCode.WindowNotFound,
            "input_injection_failed" => ErrorCode.InputInjectionFailed,
            "session_timeout" => ErrorCode.SessionTimeout,
            "internal_error" => ErrorCode.InternalError,
            "display_lost" => ErrorCode.DisplayLost,
            "clipboard_too_large" => ErrorCode.ClipboardTooLarge,
            _ => throw new JsonException($"Unknown ErrorCode: {str}")
        };
    }

    public override void Write(Utf8JsonWriter writer, ErrorCode value, JsonSerializerOptions options)
    {
        // A cast such as (ErrorCode)42 hits the discard arm and throws rather than writing a
        // number.
        var str = value switch
        {
            ErrorCode.AXElementStale => "ax_element_stale",
            ErrorCode.AXActionFailed => "ax_action_failed",
            ErrorCode.AXPermissionRevoked => "ax_permission_revoked",
            ErrorCode.CapturePermissionRevoked => "capture_permission_revoked",
            ErrorCode.WindowNotFound => "window_not_found",
            ErrorCode.InputInjectionFailed => "input_injection_failed",
            ErrorCode.SessionTimeout => "session_timeout",
            ErrorCode.InternalError => "internal_error",
            ErrorCode.DisplayLost => "display_lost",
            ErrorCode.ClipboardTooLarge => "clipboard_too_large",
            _ => throw new JsonException($"Unknown ErrorCode: {value}")
        };
        writer.WriteStringValue(str);
    }
}

internal sealed class ErrorSeverityConverter : JsonConverter<ErrorSeverity>
{
    public override ErrorSeverity Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var str = reader.GetString();
        // Matching is case-sensitive, so "Info" or "WARNING" is rejected.
        return str switch
        {
            "info" => ErrorSeverity.Info,
            "warning" => ErrorSeverity.Warning,
            "error" => ErrorSeverity.Error,
            "critical" => ErrorSeverity.Critical,
            _ => throw new JsonException($"Unknown ErrorSeverity: {str}")
        };
    }

    public override void Write(Utf8JsonWriter writer, ErrorSeverity value, JsonSerializerOptions options)
    {
        var str = value switch
        {
            ErrorSeverity.Info => "info",
            ErrorSeverity.Warning => "warning",
            ErrorSeverity.Error => "error",
            ErrorSeverity.Critical => "critical",
            _ => throw new JsonException($"Unknown ErrorSeverity: {value}")
        };
        writer.WriteStringValue(str);
    }
}
