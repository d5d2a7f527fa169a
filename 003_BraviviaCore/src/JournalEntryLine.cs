/*
 * Describes one journal entry line. Its rate, debit and credit decimals are written to JSON as
 * strings and are read back from either strings or numbers.
 */
using System.Text.Json.Serialization;

namespace Bravivia.Core;

public sealed record JournalEntryLine(string Account, string Currency, [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)] decimal Rate, [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)] decimal Debit, [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)] decimal Credit, string Note = "");
