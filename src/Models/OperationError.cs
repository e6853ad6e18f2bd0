namespace SqlCopy.Models;

/// <summary>
/// One failure of a run: the object, its kind, the message and details, when it happened, the phase
/// and the side ("Source" or "Destination") where it happened; phase and side may be null.
/// </summary>
public record OperationError(
    string ObjectName,
    DatabaseObjectType ObjectType,
    string ErrorMessage,
    string? StackTrace,
    DateTime Timestamp,
    string? Phase,
    string? Side);
