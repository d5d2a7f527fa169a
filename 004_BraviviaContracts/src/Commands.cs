using System.Text.Json;

namespace Bravivia.Contracts;

/// <summary>
/// The command envelope. ExpectedVersion is optional.
/// </summary>
public sealed record CommandRequest(
    string OperationId,
    string Kind,
    JsonElement Payload,
    long? ExpectedVersion = null);

/// <summary>
/// The result of a command. Replayed is true when the same OperationId came through twice.
/// </summary>
public sealed record CommandResult(
    string OperationId,
    string Kind,
    long? EntityId,
    JsonElement Data,
    long Version,
    bool Replayed = false);
