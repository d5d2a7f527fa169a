/*
 * Immutable records for a company registration request, its result, which embeds a CloudPlan, and
 * a pending purchase.
 */
using System;

namespace Bravivia.Infrastructure;

/// <summary>
/// Owner name, email, phone and installation id may be null.
/// </summary>
public sealed record CompanyRegistration(
    string OperationId, string Code, string Name, string Currency,
    string Username, string Password, string? OwnerName, string? Email,
    string? Phone, string? InstallationId);

public sealed record CompanyRegistrationResult(
    string TenantId, string TenantCode, DateTimeOffset TrialEndsAt, CloudPlan Plan);

public sealed record PendingPurchase(string Id, string Status, DateTimeOffset CreatedAt);
