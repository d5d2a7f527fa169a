/*
 * Record of a cart quote: net, tax and total as whole-number amounts, plus its rows.
 */
using System.Collections.Generic;

namespace Bravivia.Core;

public sealed record CartQuote(long Net, long Tax, long Total, IReadOnlyList<CartQuoteRow> Rows);
