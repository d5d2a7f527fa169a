/*
 * Records of a contact's outstanding balance in one currency and its unpaid invoices, each with
 * total, paid, returned and outstanding amounts.
 */
using System.Collections.Generic;

namespace Bravivia.Core;

public sealed record ContactUnpaidInvoice(
    long Id, string Number, string Date, long Total, long Paid, long Returned, long Outstanding);

public sealed record ContactPaymentAccount(
    long Id, string Name, string Kind, string Currency, long Outstanding,
    IReadOnlyList<ContactUnpaidInvoice> Invoices);
