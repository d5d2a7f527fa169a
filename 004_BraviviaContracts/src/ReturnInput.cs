/*
 * Return request whose Quantities map long keys to decimal amounts; refund defaults to cash.
 */
using System.Collections.Generic;

namespace Bravivia.Contracts;

public sealed record ReturnInput(
    long Id,
    Dictionary<long, decimal> Quantities,
    string Reason,
    string RefundMethod = "cash",
    bool RestoreRecipeIngredients = false
);
