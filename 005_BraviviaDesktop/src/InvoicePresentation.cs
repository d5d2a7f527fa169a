/*
 * Builds a read-only print model of one stored document for invoice display, gathering company
 * settings, the warehouse name and payment rows from the store once in the constructor. Amounts
 * stay as stored long values until DisplayAmount converts them from the basis currency to the
 * chosen display currency and rounds them. The Rounding properties return the gap between a
 * converted total and its separately converted parts, so printed subtotals can still add up.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Bravivia.Core;

namespace Bravivia.Desktop;

internal sealed class InvoicePresentation
{
    /// <summary>
    /// Display-currency amount equal to one basis unit, fixed at construction and applied to every
    /// DisplayAmount call.
    /// </summary>
    private readonly decimal _displayRate;
    /// <summary>
    /// Shown only in DisplayRateLabel, which prints it as the number of basis units per one display
    /// unit.
    /// </summary>
    private readonly decimal _basePerDisplayUnit;

    public InvoicePresentation(Store store, long id, string? currency = null)
    {
        Document = store.GetDocument(id);
        // Single throws unless exactly one warehouse matches the document's warehouse id.
        Warehouse = store.Warehouses(false).Single(w => w.Id == Document.WarehouseId).Name;
        Company = store.Company;
        Address = store.Setting("address");
        Phone = store.Setting("phone");
        TaxNumber = store.Setting("tax_number");
        Footer = store.Setting("receipt_footer");
        Basis = store.Currency;
        // A null currency falls back to the UI's view currency for the basis.
        Currency = currency ?? Ui.ViewCurrency(Basis);
        DollarRate = store.DollarRate;
        ShowPayments = store.ReceiptShowPayments;
        _displayRate = store.ConvertCurrency(1m, Basis, Currency);
        _basePerDisplayUnit = store.CurrencyRate(Currency);
        Payments = store.DocumentPayments(id).Rows.Cast<DataRow>().Select(row =>
        {
            var paymentCurrency = (string)row["العملة"];
            var foreign = Money.Parse((string)row["مبلغ الدفع"]);
            var rate = Money.Parse((string)row["سعر الصرف"]);
            // Payments in the basis currency get an empty exchange note; others show the stored
            // rate with up to eight decimals.
            var exchange = paymentCurrency == Basis ? "" : $"1 {paymentCurrency} = {rate.ToString("#,##0.########", CultureInfo.InvariantCulture)} {Basis}";
            return new InvoicePayment(
                DateTime.ParseExact((string)row["التاريخ"], "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                (foreign < 0m ? "رد مبلغ — " : "") + (string)row["الطريقة"], paymentCurrency,
                foreign.ToString(Ui.NumberFormat(paymentCurrency), CultureInfo.InvariantCulture), exchange);
        }).ToList();
    }

    public Document Document { get; }
    public string Company { get; }
    public string Address { get; }
    public string Phone { get; }
    public string TaxNumber { get; }
    public string Footer { get; }
    public string Warehouse { get; }
    public string Currency { get; }
    public string Basis { get; }
    public decimal DollarRate { get; }
    public string Title => Document.Kind == "sale" ? "فاتورة بيع" : "فاتورة شراء";
    public string ContactLabel => Document.Kind == "sale" ? "العميل" : "المورد";
    /// <summary>
    /// Falls back to Username when UserName is empty.
    /// </summary>
    public string Employee => Document.UserName.Length > 0 ? Document.UserName : Document.Username;
    public string Date => DateTime.ParseExact(Document.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
    public string CurrencyLabel => $"{CurrencyCatalog.Get(Currency).Name} ({Currency})";
    /// <summary>
    /// Checks run in order: deleted, then fully returned, then no outstanding balance, then partly
    /// paid, else deferred.
    /// </summary>
    public string Status => Document.DeletedAt is not null ? "محذوفة / ملغاة" : Document.Returned == Document.Total ? "مرتجعة بالكامل" : Document.Outstanding == 0 ? "مسددة" : Document.Paid > 0 ? "مدفوعة جزئيًا" : "آجلة";
    public long Net => Document.Lines.Sum(l => l.Net);
    public long Tax => Document.Lines.Sum(l => l.Tax);
    /// <summary>
    /// Each line's price times quantity is rounded before summing, so Discount is measured against
    /// these rounded gross values.
    /// </summary>
    public long BeforeDiscount => Document.Lines.Sum(l => Money.Round(l.UnitPrice * l.DisplayQuantity));
    public long Discount => BeforeDiscount - Net;
    public IReadOnlyList<InvoicePayment> Payments { get; }
    public bool ShowPayments { get; }

    /// <summary>
    /// Rounds half away from zero to the display currency's minor digits. For example, 12.345 with
    /// two digits becomes 12.35.
    /// </summary>
    public decimal DisplayAmount(long value) => decimal.Round(Money.Major(value, Basis) * _displayRate,
        CurrencyCatalog.Get(Currency).MinorDigits, MidpointRounding.AwayFromZero);
    public string DisplayNumber(decimal value) => value.ToString(Ui.NumberFormat(Currency), CultureInfo.InvariantCulture);
    public string Amount(long value) => DisplayNumber(DisplayAmount(value));
    /// <summary>
    /// If BeforeDiscount shows 10.00, Discount shows 3.33 and Net shows 6.68, the result is 6.68 -
    /// 10.00 + 3.33 = 0.01.
    /// </summary>
    public decimal NetRounding => Discount == 0 ? 0m : DisplayAmount(Net) - DisplayAmount(BeforeDiscount) + DisplayAmount(Discount);
    public decimal TotalRounding => DisplayAmount(Document.Total) - DisplayAmount(Net) - DisplayAmount(Tax);
    public decimal ReturnRounding => DisplayAmount(Document.Total - Document.Returned) - DisplayAmount(Document.Total) + DisplayAmount(Document.Returned);
    public decimal BalanceRounding => DisplayAmount(Document.Outstanding) - DisplayAmount(Document.Total - Document.Returned) + DisplayAmount(Document.Paid);
    /// <summary>
    /// Stored quantities are thousandths, so 1234567 prints as "1,234.567" and 1500 prints as
    /// "1.5".
    /// </summary>
    public static string Quantity(long value) => (value / 1000m).ToString("#,##0.###", CultureInfo.InvariantCulture);
    public static string UnitQuantity(decimal value) => value.ToString("#,##0.###", CultureInfo.InvariantCulture);
    public string DisplayRateLabel => $"1 {Currency} = {_basePerDisplayUnit.ToString("#,##0.########", CultureInfo.InvariantCulture)} {Basis}";
    /// <summary>
    /// Empty when the document is shown in its basis currency.
    /// </summary>
    public string ExchangeNote => Currency == Basis ? "" : $"عرض محوّل من {Basis} • {DisplayRateLabel}";
}
