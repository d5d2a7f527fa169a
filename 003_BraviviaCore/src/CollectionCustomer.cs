namespace Bravivia.Core;

/// <summary>A customer with an open receivable, as listed for collection.</summary>
public sealed record CollectionCustomer(
    long Id,
    string Name,
    string Phone,
    long Outstanding);
