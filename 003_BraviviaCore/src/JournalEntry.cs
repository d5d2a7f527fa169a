namespace Bravivia.Core;

/// <summary>
/// اليومية: رأس القيد وسطوره، مع معرّف الدفتر المصدر وإجمالي المدين والدائن.
/// </summary>
public sealed record JournalEntry(
    long Id,
    long Revision,
    string Date,
    string Description,
    IReadOnlyList<JournalEntryLine> Lines,
    bool CopyDescription,
    long? JournalId,
    long Debit,
    long Credit);
