/*
 * Immutable, value-compared request holding a document id, a password and a reason.
 */
namespace Bravivia.Contracts;

public sealed record DeleteDocumentInput(
    long Id,
    string Password,
    string Reason
);
