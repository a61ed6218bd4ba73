/*
 * Maps the ErrorCode and ErrorSeverity enums to their wire strings: upper snake case for codes and
 * lower case for severities. Both Read methods accept only the listed strings, matched
 * case-sensitively, and raise JsonException for anything else, including a null string. Both Write
 * methods use the same table in reverse. For an enum value outside that table, Write falls back to
 * the C# name, lower-cased for severity, which the matching Read does not accept.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MobileVNC.WindowsAgent.Protocol;

public sealed class ErrorCodeConverter : JsonConverter<ErrorCode>
{
    public override ErrorCode Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // GetString returns null for a JSON null token, and that becomes a JsonException here. A
        // number or any other non-string token makes GetString itself throw
        // InvalidOperationException.
        var str = reader.GetString() ?? throw new JsonException("Expected string for ErrorCode");
        return str switch
        {
            "AX_ELEMENT_STALE" => ErrorCode.AXElementStale,
            "AX_ACTION_FAILED" => ErrorCode.AXActionFailed,
            "AX_PERMISSION_REVOKED" => ErrorCode.AXPermissionRevoked,
            "CAPTURE_PERMISSION_REVOKED" => ErrorCode.CapturePermissionRevoked,
            "WINDOW_NOT_FOUND" => ErrorCode.WindowNotFound,
            "INPUT_INJECTION_FAILED" => ErrorCode.InputInjectionFailed,
            "SESSION_TIMEOUT" => ErrorCode.SessionTimeout,
            "INTERNAL_ERROR" => ErrorCode.InternalError,
            "DISPLAY_LOST" => ErrorCode.DisplayLost,
            "CLIPBOARD_TOO_LARGE" => ErrorCode.ClipboardTooLarge,
            _ => throw new JsonException($"Unknown ErrorCode: {str}")
        };
    }

    public override void Write(Utf8JsonWriter writer, ErrorCode value, JsonSerializerOptions options)
    {
        // For example, ErrorCode.AXElementStale writes "AX_ELEMENT_STALE". Keep these arms in step
        // with the Read table so that every code parses back.
        var str = value switch
        {
            ErrorCode.AXElementStale => "AX_ELEMENT_STALE",
            ErrorCode.AXActionFailed => "AX_ACTION_FAILED",
            ErrorCode.AXPermissionRevoked => "AX_PERMISSION_REVOKED",
            ErrorCode.CapturePermissionRevoked => "CAPTURE_PERMISSION_REVOKED",
            ErrorCode.WindowNotFound => "WINDOW_NOT_FOUND",
            ErrorCode.InputInjectionFailed => "INPUT_INJECTION_FAILED",
            ErrorCode.SessionTimeout => "SESSION_TIMEOUT",
            ErrorCode.InternalError => "INTERNAL_ERROR",
            ErrorCode.DisplayLost => "DISPLAY_LOST",
            ErrorCode.ClipboardTooLarge => "CLIPBOARD_TOO_LARGE",
            _ => value.ToString()
        };
        writer.WriteStringValue(str);
    }
}

public sealed class ErrorSeverityConverter : JsonConverter<ErrorSeverity>
{
    public override ErrorSeverity Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var str = reader.GetString() ?? throw new JsonException("Expected string for ErrorSeverity");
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
        // A value with no named member, such as an integer cast to the enum, prints through
        // ToString as its digits.
        var str = value switch
        {
            ErrorSeverity.Info => "info",
            ErrorSeverity.Warning => "warning",
            ErrorSeverity.Error => "error",
            ErrorSeverity.Critical => "critical",
            _ => value.ToString().ToLowerInvariant()
        };
        writer.WriteStringValue(str);
    }
}
