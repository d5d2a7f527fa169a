namespace Bravivia.Contracts;

/// <summary>
/// A manual journal posted at once; each entry is a debit or a credit in the base currency.
/// </summary>
public sealed record JournalInput(string Date, string Description, JournalPostingInput[] Entries);
public sealed record JournalPostingInput(string Account, long Debit, long Credit, long? ContactId = null);

/// <summary>
/// A journal draft in entered currencies; Id 0 with Revision 0 creates one, and Post posts it.
/// </summary>
public sealed record JournalEntryInput(long Id, long Revision, string Date, string Description, JournalEntryLineInput[] Lines, bool CopyDescription, bool Post);
public sealed record JournalEntryLineInput(string Account, string Currency, decimal Rate, decimal Debit, decimal Credit, string Note = "");

public sealed record IdReasonInput(long Id, string Reason);
public sealed record AccountInput(string Code, string Name, string Type);
