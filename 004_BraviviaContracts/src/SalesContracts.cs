/*
 * Defines the shapes exchanged for selling and voiding: the SaleInput a client submits with lines
 * and payments, the SaleResult and Receipt built around a SaleRecord, and the preview,
 * confirmation and outcome records of a void. Output types fix snake_case names with
 * JsonPropertyName. SaleInput, SaleLine, Payment, SaleDiscountPermissionInput and
 * SaleVoidConfirmation have no such attributes.
 */
using System.Text.Json.Serialization;

namespace Bravivia.Contracts
{    public readonly record struct Receipt(
        [property: JsonPropertyName("sale")] SaleRecord Sale,
        [property: JsonPropertyName("shop")] string Shop,
        [property: JsonPropertyName("header")] string Header,
        [property: JsonPropertyName("footer")] string Footer,
        [property: JsonPropertyName("print_width_chars")] long PrintWidthChars
    );

    /// <summary>
    /// Every parameter after MaximumBps is optional: StartsAt and EndsAt default to null, Exact and
    /// CollectCustomerPayments to false, and MaximumAmount to 0. StartsAt and EndsAt are strings,
    /// not date types.
    /// </summary>
    public sealed record SaleDiscountPermissionInput(long UserId, int MaximumBps, string? StartsAt = null, string? EndsAt = null, bool Exact = false, long MaximumAmount = 0, bool CollectCustomerPayments = false);
    public readonly record struct CustomerSaleDebt(
        [property: JsonPropertyName("customer_id")] long CustomerId,
        [property: JsonPropertyName("outstanding")] long Outstanding);
    public readonly record struct PreviousPurchase(
        [property: JsonPropertyName("sale_id")] long SaleId,
        [property: JsonPropertyName("date")] string Date,
        [property: JsonPropertyName("invoice")] long Invoice,
        [property: JsonPropertyName("product_id")] long ProductId,
        [property: JsonPropertyName("product")] string Product,
        [property: JsonPropertyName("quantity")] decimal Quantity,
        [property: JsonPropertyName("price_per_unit")] decimal PricePerUnit,
        [property: JsonPropertyName("total")] decimal Total
    );

    public sealed record SaleVoidRequest(
        [property: JsonPropertyName("sale_id")] long SaleId);

    /// <summary>
    /// Because this is a readonly record struct, default(SaleInput) has null Payments and Lines
    /// arrays and null strings. Only CustomerId, CashSessionId and ApprovalPayload are declared
    /// nullable. Equality compares the arrays by reference.
    /// </summary>
    public readonly record struct SaleInput(
        long? CustomerId,
        long? CashSessionId,
        Payment[] Payments,
        SaleLine[] Lines,
        string Delivery,
        string Note,
        long DiscountAmount,
        bool CommitCredit,
        string RequestId,
        string? ApprovalPayload,
        string ApprovalMac);
    /// <summary>
    /// Quantity is decimal so it can be fractional, while PriceOverride and DiscountAmount are
    /// whole long values.
    /// </summary>
    public readonly record struct SaleLine(
        long ProductId,
        decimal Quantity,
        long PriceOverride,
        long DiscountAmount
    );

    public readonly record struct Payment(
        string Method,
        long Amount,
        string Reference
    );

    /// <summary>
    /// Code is optional and defaults to null when an instance is built without one.
    /// </summary>
    public readonly record struct PurchaseReadiness(
        [property: JsonPropertyName("product_id")] long ProductId,
        [property: JsonPropertyName("sale_ready")] bool SaleReady,
        [property: JsonPropertyName("code")] string? Code = null
    );

    public readonly record struct SaleResult(
        [property: JsonPropertyName("sale")] SaleRecord Sale,
        [property: JsonPropertyName("note")] string? Note
    );

    public sealed record SaleVoidPreviewLine(
        [property: JsonPropertyName("movement_id")] long MovementId,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("quantity")] decimal Quantity,
        [property: JsonPropertyName("price")] long Price,
        [property: JsonPropertyName("discount")] long Discount,
        [property: JsonPropertyName("total")] long Total);

    public sealed record SaleVoidPaymentPreview(
        [property: JsonPropertyName("method")] string Method,
        [property: JsonPropertyName("amount")] long Amount);

    public sealed record SaleVoidStockIssuePreview(
        [property: JsonPropertyName("movement_id")] long MovementId,
        [property: JsonPropertyName("product_id")] long ProductId,
        [property: JsonPropertyName("product_name")] string ProductName,
        [property: JsonPropertyName("quantity")] decimal Quantity,
        [property: JsonPropertyName("reason")] string Reason);

    /// <summary>
    /// Carries ExpectedSaleVersion and an array of movement versions. ReturnBarcode is nullable,
    /// while Reason is not.
    /// </summary>
    public sealed record SaleVoidConfirmation(
        long SaleId,
        string? ReturnBarcode,
        string Reason,
        long ExpectedSaleVersion,
        long[] ExpectedMovementVersions);

    /// <summary>
    /// ReturnedQuantity is a decimal kept apart from Quantity, so each line reports both its sold
    /// and returned amounts.
    /// </summary>
    public readonly record struct SaleHistoryLine(
        [property: JsonPropertyName("movement_id")] long MovementId,
        [property: JsonPropertyName("product_id")] long ProductId,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("unit")] string Unit,
        [property: JsonPropertyName("quantity")] decimal Quantity,
        [property: JsonPropertyName("price")] long Price,
        [property: JsonPropertyName("discount")] long Discount,
        [property: JsonPropertyName("total")] long Total,
        [property: JsonPropertyName("returned_quantity")] decimal ReturnedQuantity);

    /// <summary>
    /// CanVoid is a separate flag from InvalidReasons, so a reader can check it directly. All
    /// collections here are arrays rather than read-only lists.
    /// </summary>
    public sealed record SaleVoidPreview(
        [property: JsonPropertyName("sale")] SaleRecord Sale,
        [property: JsonPropertyName("lines")] SaleVoidPreviewLine[] Lines,
        [property: JsonPropertyName("payments")] SaleVoidPaymentPreview[] Payments,
        [property: JsonPropertyName("warnings")] string[] Warnings,
        [property: JsonPropertyName("stock_issues")] SaleVoidStockIssuePreview[] StockIssues,
        [property: JsonPropertyName("invalid_reasons")] string[] InvalidReasons,
        [property: JsonPropertyName("can_void")] bool CanVoid);

    /// <summary>
    /// No values are assigned, so the members are numbered from 0 in order. System.Text.Json writes
    /// enums as numbers unless a string converter is configured, so reordering or inserting members
    /// can change what is sent.
    /// </summary>
    public enum SaleVoidStatus
    {
        /// <summary>
        /// Because it is 0, InvalidReasons is also the value of default(SaleVoidStatus) and of any
        /// status field left unset.
        /// </summary>
        InvalidReasons,
        DuplicateRequest,
        CuratedRecord,
        ClosedCashSession,
        Committed
    }

    /// <summary>
    /// Preview and AuditMessage are both nullable, so a status can come back with either or both of
    /// them missing.
    /// </summary>
    public sealed record SaleVoidOutcome(SaleVoidStatus Status, SaleVoidPreview? Preview, string? AuditMessage);

}
