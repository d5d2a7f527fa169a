/*
 * Writes a product import template as either a UTF-8 CSV file or a small two-sheet xlsx package,
 * chosen by the path's extension. Both formats use the same per-row value list built in Write, so
 * column order and number text match across them. For xlsx, each package part is built as XML with
 * LINQ to XML and streamed into its own zip entry. The relationship ids in the workbook must match
 * those in its rels part, and the style indices used for cells must match the order of the xf
 * entries built in Styles. The Instructions sheet exists only in the xlsx output.
 */
using System.Globalization;
using System.Text;
using System.IO.Compression;
using System.Xml.Linq;

namespace Bravivia.Core;

internal static class ProductImportTemplate
{
    /// <summary>
    /// SpreadsheetML main namespace for the workbook, sheet and styles parts. Rel is used for r:id
    /// attributes and as the prefix of relationship Type URIs, and PackageRel for the rels parts
    /// themselves.
    /// </summary>
    private static readonly XNamespace Ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace PackageRel = "http://schemas.openxmlformats.org/package/2006/relationships";
    /// <summary>
    /// Zero-based indexes into Values of the columns written as numeric cells: Price, Minimum,
    /// PurchaseFactor, SaleFactor and SalePrice. Columns 5 and 12 are in this set but get the money
    /// style before this set is consulted.
    /// </summary>
    private static readonly int[] NumberColumns = [5, 6, 9, 11, 12];

    internal static void Write(string path, string currency, string language, string[] headers, IReadOnlyList<ProductImportRow> rows)
    {
        // The currency's minor digits drive both the money text written here and the custom numFmt
        // in styles.xml, so the CSV text and the xlsx display agree.
        var definition = CurrencyCatalog.Get(currency);
        var english = language.Equals("en", StringComparison.OrdinalIgnoreCase);
        // Two minor digits give "0.00", so 12.5 is written as "12.50". Zero digits give "0", and
        // the format rounds the value to a whole number.
        var moneyFormat = "0" + (definition.MinorDigits == 0 ? "" : "." + new string('0', definition.MinorDigits));
        string Money(decimal number) => number.ToString(moneyFormat, CultureInfo.InvariantCulture);
        // Quantities keep up to nine decimals and drop trailing zeros, so 0.5 stays "0.5" and 1000
        // stays "1000".
        static string Number(decimal number) => number.ToString("0.#########", CultureInfo.InvariantCulture);
        // Produces the fourteen values of a row in column order A to N, and headers are laid out
        // by the same column index. In English, Kind passes through unchanged. Otherwise raw and
        // service map to fixed labels and any other kind falls back to the stock label. A missing
        // SalePrice becomes an empty string.
        string[] Values(ProductImportRow row) =>
        [
            row.Name, row.Barcode, row.AdditionalBarcodes, row.Category, row.Unit, Money(row.Price), Number(row.Minimum),
            english ? row.Kind : row.Kind switch { "raw" => "مادة خام", "service" => "خدمة", _ => "مخزون" },
            row.PurchaseUnit, Number(row.PurchaseFactor), row.SaleUnit, Number(row.SaleFactor),
            row.SalePrice is decimal salePrice ? Money(salePrice) : "", row.PriceList
        ];
        var extension = Path.GetExtension(path);
        if (extension.Equals(".csv", StringComparison.OrdinalIgnoreCase))
        {
            // The true argument makes the encoding write a UTF-8 byte order mark, and the false
            // argument overwrites any existing file.
            using var writer = new StreamWriter(path, false, new UTF8Encoding(true));
            writer.NewLine = "\r\n";
            // Every field, headers included, goes through Quote, so commas, quotes and line breaks
            // inside a value stay within one field.
            writer.WriteLine(string.Join(",", headers.Select(Quote)));
            foreach (var row in rows) writer.WriteLine(string.Join(",", Values(row).Select(Quote)));
            return;
        }
        // Any other extension, including none, is rejected before a file is created.
        if (!extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
            throw new BusinessException("احفظ القالب بصيغة CSV أو xlsx.");

        using var file = File.Create(path);
        // The zip is declared after the file stream, so it is disposed first, and the archive's
        // central directory is written before the file closes.
        using var zip = new ZipArchive(file, ZipArchiveMode.Create);
        XNamespace types = "http://schemas.openxmlformats.org/package/2006/content-types";
        // Each entry stream is closed before the next CreateEntry call, which Create mode requires
        // because only one entry may be open at a time.
        void Put(string name, XElement element)
        {
            using var stream = zip.CreateEntry(name).Open();
            new XDocument(new XDeclaration("1.0", "utf-8", "yes"), element).Save(stream);
        }
        XElement Override(ValueTuple<string, string> part) => new(types + "Override",
            new XAttribute("PartName", "/xl/" + part.Item1),
            new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml." + part.Item2 + "+xml"));
        // The rels and xml defaults cover the relationship parts and any other xml. The workbook,
        // both worksheets and styles get explicit content types through Override.
        Put("[Content_Types].xml", new XElement(types + "Types",
            new XElement(types + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(types + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
            new[] { ("workbook.xml", "sheet.main"), ("worksheets/sheet1.xml", "worksheet"), ("worksheets/sheet2.xml", "worksheet"), ("styles.xml", "styles") }.Select(Override)));
        // The package-level relationship that points readers to the workbook part.
        Put("_rels/.rels", new XElement(PackageRel + "Relationships", Relationship("rId1", "officeDocument", "xl/workbook.xml")));
        // The r:id values rId1 and rId2 must match the ids declared in xl/_rels/workbook.xml.rels
        // below. Sheet names are localised, and the first tab is active.
        Put("xl/workbook.xml", new XElement(Ns + "workbook", new XAttribute(XNamespace.Xmlns + "r", Rel),
            new XElement(Ns + "bookViews", new XElement(Ns + "workbookView", new XAttribute("activeTab", 0))),
            new XElement(Ns + "sheets",
                new XElement(Ns + "sheet", new XAttribute("name", english ? "Products" : "الأصناف"), new XAttribute("sheetId", 1), new XAttribute(Rel + "id", "rId1")),
                new XElement(Ns + "sheet", new XAttribute("name", english ? "Instructions" : "تعليمات"), new XAttribute("sheetId", 2), new XAttribute(Rel + "id", "rId2")))));
        Put("xl/_rels/workbook.xml.rels", new XElement(PackageRel + "Relationships", Relationship("rId1", "worksheet", "worksheets/sheet1.xml"), Relationship("rId2", "worksheet", "worksheets/sheet2.xml"), Relationship("rId3", "styles", "styles.xml")));
        Put("xl/styles.xml", Styles(definition.MinorDigits));
        // Header row 1 uses style 1, the bold, horizontally centred format on solid fill 2.
        var data = new XElement(Ns + "sheetData",
            new XElement(Ns + "row", new XAttribute("r", 1), new XAttribute("ht", 34), new XAttribute("customHeight", 1),
                headers.Select((text, column) => Cell(column, 1, text, style: 1))));
        foreach (var (row, index) in rows.Select((row, index) => (row, index)))
        {
            // Data starts in row 2. Odd-indexed rows add 4 to the style index, which switches to
            // the fill-3 copies of the same formats and gives alternate striping.
            var rowIndex = index + 2; var stripe = index % 2 == 0 ? 0 : 4;
            // Columns 1 and 2 (the barcodes) take the text format, 3 or 7. Price and SalePrice
            // take the currency format, 4 or 8. Other numeric columns take style 5 or 9, and the
            // rest take style 2 or 6. For example, the Price cell on an odd row gets 4 + 4 = 8.
            data.Add(new XElement(Ns + "row", new XAttribute("r", rowIndex), new XAttribute("ht", 38), new XAttribute("customHeight", 1),
                Values(row).Select((value, column) => Cell(column, rowIndex, value, stripe + (column is 1 or 2 ? 3 : (column == 5 || column == 12) ? 4 : NumberColumns.Contains(column) ? 5 : 2), NumberColumns.Contains(column)))));
        }
        // With 300 rows, the dimension and the autoFilter both span A1:N301.
        var worksheet = new XElement(Ns + "worksheet", new XElement(Ns + "dimension", new XAttribute("ref", "A1:N" + (rows.Count + 1))),
            View(english, true), new XElement(Ns + "sheetFormatPr", new XAttribute("defaultRowHeight", 38)),
            Columns([50, 20, 23, 26, 16, 16, 14, 16, 19, 15, 19, 15, 18, 22]), data, new XElement(Ns + "autoFilter", new XAttribute("ref", "A1:N" + (rows.Count + 1))),
            new XElement(Ns + "pageMargins", new XAttribute("left", 0.3), new XAttribute("right", 0.3), new XAttribute("top", 0.5), new XAttribute("bottom", 0.5), new XAttribute("header", 0.2), new XAttribute("footer", 0.2)));
        Put("xl/worksheets/sheet1.xml", worksheet);
        // The instructions sheet gets the currency code and digits, so its notes describe the same
        // format the money columns use.
        Put("xl/worksheets/sheet2.xml", Instructions(english, definition.Code, definition.MinorDigits));
    }

    /// <summary>
    /// Wraps the value in double quotes and doubles any quote inside it, so a"b becomes "a""b".
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Type is Rel's namespace URI followed by the relationship kind, for example ending in
    /// /relationships/worksheet.
    /// </summary>
    private static XElement Relationship(string id, string type, string target) => new(PackageRel + "Relationship", new XAttribute("Id", id), new XAttribute("Type", Rel.NamespaceName + "/" + type), new XAttribute("Target", target));

    /// <summary>
    /// The reference letter is 65 ('A') plus the column index, so column 13 on row 2 gives N2, and
    /// only indexes 0 to 25 map to letters. A numeric cell with a value is written as a v element.
    /// Empty numeric values and all text become inline strings, so no shared string table is
    /// needed.
    /// </summary>
    private static XElement Cell(int column, int row, string value, int style, bool numeric = false) => new(Ns + "c", new XAttribute("r", ((char)(65 + column)) + row.ToString()), new XAttribute("s", style),
        numeric && value.Length > 0 ? new XElement(Ns + "v", value) : new object[] { new XAttribute("t", "inlineStr"), new XElement(Ns + "is", new XElement(Ns + "t", value)) });

    /// <summary>
    /// Non-English sheets are shown right to left. With freeze on, the split at B2 keeps column A
    /// and header row 1 fixed and selects B2. Without it, the null child is dropped.
    /// </summary>
    private static XElement View(bool english, bool freeze) => new(Ns + "sheetViews", new XElement(Ns + "sheetView", new XAttribute("workbookViewId", 0), new XAttribute("showGridLines", 0), new XAttribute("rightToLeft", english ? 0 : 1),
        freeze ? new[] {
            new XElement(Ns + "pane", new XAttribute("xSplit", 1), new XAttribute("ySplit", 1), new XAttribute("topLeftCell", "B2"), new XAttribute("activePane", "bottomRight"), new XAttribute("state", "frozen")),
            new XElement(Ns + "selection", new XAttribute("pane", "bottomRight"), new XAttribute("activeCell", "B2"), new XAttribute("sqref", "B2")) } : null));

    /// <summary>
    /// Each width sets exactly one column, with min and max both equal to the 1-based position in
    /// the array.
    /// </summary>
    private static XElement Columns(double[] widths) => new(Ns + "cols", widths.Select((width, index) => new XElement(Ns + "col",
        new XAttribute("min", index + 1), new XAttribute("max", index + 1), new XAttribute("width", width), new XAttribute("customWidth", 1))));

    /// <summary>
    /// Builds cellXfs in a fixed order that the style indices in Write and Instructions rely on.
    /// Index 0 is the default and 1 the header. Indexes 2 to 5 use no fill and 6 to 9 use fill 3,
    /// each group holding general, text format 49, currency format 164 and general. Index 10 uses
    /// bold font 2 on no fill. Inserting or reordering entries shifts every index used by cells.
    /// </summary>
    private static XElement Styles(int digits)
    {
        var styles = new List<XElement> { Xf(0, 0, 0), Xf(1, 2, 0, true) };
        foreach (var fill in new[] { 0, 3 })
        {
            styles.Add(Xf(0, fill, 0));
            styles.Add(Xf(0, fill, 49));
            styles.Add(Xf(0, fill, 164));
            styles.Add(Xf(0, fill, 0));
        }
        styles.Add(Xf(2, 0, 0));
        // Custom format 164 is the first id above the built-in range. It mirrors moneyFormat with
        // thousands grouping added, for example "#,##0.00" for two digits. The first two fills,
        // none and gray125, are the reserved entries, which puts the solid fills at ids 2 and 3.
        return new XElement(Ns + "styleSheet",
            new XElement(Ns + "numFmts", new XAttribute("count", 1), new XElement(Ns + "numFmt", new XAttribute("numFmtId", 164), new XAttribute("formatCode", "#,##0" + (digits == 0 ? "" : "." + new string('0', digits))))),
            new XElement(Ns + "fonts", new XAttribute("count", 3), Font("1E293B"), Font("FFFFFF", true), Font("64748B", true)),
            new XElement(Ns + "fills", new XAttribute("count", 4), Fill("none"), Fill("gray125"), Fill("solid", "FF1D4ED8"), Fill("solid", "FFF0F5FF")),
            new XElement(Ns + "borders", new XAttribute("count", 1), new XElement(Ns + "border", new XElement(Ns + "left"), new XElement(Ns + "right"), new XElement(Ns + "top"), new XElement(Ns + "bottom"), new XElement(Ns + "diagonal"))),
            new XElement(Ns + "cellStyleXfs", new XAttribute("count", 1), new XElement(Ns + "xf", new XAttribute("numFmtId", 0), new XAttribute("fontId", 0), new XAttribute("fillId", 0), new XAttribute("borderId", 0))),
            new XElement(Ns + "cellXfs", new XAttribute("count", styles.Count), styles),
            new XElement(Ns + "cellStyles", new XAttribute("count", 1), new XElement(Ns + "cellStyle", new XAttribute("name", "Normal"), new XAttribute("xfId", 0), new XAttribute("builtinId", 0))));
    }

    /// <summary>
    /// Every font is 11-point Arial, and a b child is added only when bold is set.
    /// </summary>
    private static XElement Font(string colour, bool bold = false) => new(Ns + "font", bold ? new XElement(Ns + "b") : null, new XElement(Ns + "sz", new XAttribute("val", 11)), new XElement(Ns + "color", new XAttribute("rgb", colour)), new XElement(Ns + "name", new XAttribute("val", "Arial")));
    /// <summary>
    /// Only fills given a colour get fgColor and bgColor children, and pattern-only fills get
    /// neither.
    /// </summary>
    private static XElement Fill(string pattern, string? colour = null) => new(Ns + "fill", new XElement(Ns + "patternFill", new XAttribute("patternType", pattern), colour == null ? null : new XElement(Ns + "fgColor", new XAttribute("rgb", colour)), colour == null ? null : new XElement(Ns + "bgColor", new XAttribute("indexed", 64))));
    /// <summary>
    /// Every cell format wraps text and centres it vertically, and only the centre flag centres it
    /// horizontally.
    /// </summary>
    private static XElement Xf(int font, int fill, int number, bool centre = false) => new(Ns + "xf", new XAttribute("numFmtId", number), new XAttribute("fontId", font), new XAttribute("fillId", fill), new XAttribute("borderId", 0), new XAttribute("xfId", 0), new XAttribute("applyAlignment", 1), new XAttribute("applyNumberFormat", 1), new XElement(Ns + "alignment", new XAttribute("vertical", "center"), new XAttribute("horizontal", centre ? "center" : "general"), new XAttribute("wrapText", 1)));

    private static XElement Instructions(bool english, string currency, int digits)
    {
        // Picks the English or Arabic text according to the language chosen in Write.
        string T(string ar, string en) => english ? en : ar;
        // Each note pairs a title for column A with body text for column B, written in this order
        // one per row. The second note embeds the currency code and digit count.
        var notes = new[]
        {
            (T("قالب ميزان — 300 صنف تجريبي", "Bravivia template — 300 demo products"), T("عدّل الأمثلة أو احذفها قبل استيراد بيانات عملك.", "Edit or remove the examples before importing your business data.")),
            (T("عملة الأسعار", "Price currency"), currency + T(" — عدد المنازل العشرية: ", " — decimal places: ") + digits),
            (T("بيانات توضيحية فقط", "Illustrative data only"), T("الأسماء والأسعار والباركودات أمثلة للتجربة، وليست أسعار سوق أو تحويلًا بسعر صرف. جميع الأسعار بالعملة المحددة أعلاه.", "Names, prices and barcodes are demonstration examples, not market quotations or exchange conversions. All prices use the currency above.")),
            (T("لا يوجد مخزون افتتاحي", "No opening stock"), T("الاستيراد ينشئ دليل الأصناف وأسعارها ووحداتها فقط. الحد الأدنى هو حد التنبيه وليس رصيد المخزون. أدخل المخزون لاحقًا عبر الجرد أو المشتريات.", "Import creates the catalogue, prices and units only. Minimum is a low-stock alert threshold, not inventory on hand. Enter stock later using stock counts or purchases.")),
            (T("الورقة الأولى", "First worksheet"), T("اترك الأصناف في أول ورقة مرئية. لا تغيّر عناوين الأعمدة. الاسم ووحدة التخزين والسعر مطلوبة. احذف صف المثال كاملًا إذا لم تحتجه.", "Keep products in the first visible worksheet. Keep the column headers unchanged. Name, storage unit and price are required. Remove an entire example row if not needed.")),
            (T("الباركود كنص", "Barcodes are text"), T("استبدل الباركودات التجريبية بأكوادك الفعلية، مع حفظ الأصفار في البداية. افصل الباركودات الإضافية بعلامة |. لا تكرر أي باركود.", "Replace sample barcodes with your own codes and preserve leading zeroes. Separate additional barcodes with |. Every barcode must be unique.")),
            (T("وحدات التحويل", "Unit conversions"), T("عامل الوحدة = عدد وحدات التخزين داخلها. أمثلة: كرتون 12 قطعة = 12؛ شراء كغ وتخزين غرام = 1000؛ عبوة 500 غرام مع تخزين كغ = 0.5.", "Factor = storage units contained in one unit. Examples: carton of 12 pieces = 12; buying kg with storage in grams = 1000; 500 g pack with storage in kg = 0.5.")),
            (T("السعر ووحدة البيع", "Price and selling unit"), T("السعر يخص وحدة التخزين. سعر وحدة البيع يخص الوحدة المحددة للبيع. ترك قائمة الأسعار فارغة يستخدم القائمة الأساسية. لا تُدخل كلفة أو كمية افتتاحية في هذه الأعمدة.", "Price is per storage unit. Sale price is for the specified selling unit. A blank price list uses the basic list. Do not enter cost or opening quantities in these columns.")),
            (T("المواد الخام والخدمات", "Raw materials and services"), T("مواد خام للوصفات تُشترى بالكيلو وتُستهلك بالغرام. الخدمات لا تنشئ مخزونًا وحدها الأدنى صفر. أمثلة البلياردو هي أسعار جلسات محددة وليست مؤقتًا تلقائيًا.", "Raw ingredients can be bought in kg and consumed in grams. Services have no inventory and a zero minimum. Billiards examples are fixed-session prices, not an automatic timer.")),
            (T("مراجعة قبل الحفظ", "Review before saving"), T("راجع المعاينة وصحح جميع الأخطاء قبل الحفظ. استيراد الأصناف الموجودة يتطلب اختيار وضع التحديث صراحة. إنشاء الملف أو معاينته لا يضيف أي صنف.", "Review the preview and resolve all errors before saving. Existing products require explicit update mode. Creating or previewing this file does not add products.")),
            (T("Excel وCSV", "Excel and CSV"), T("Excel يحفظ تنسيق النص والأرقام. عند فتح CSV في Excel حدّد أعمدة الباركود كنص. استورد قيمًا فقط دون معادلات. CSV يحتوي الأصناف فقط ولا يتضمن هذه التعليمات.", "Excel preserves text and numeric formats. When opening CSV in Excel, set barcode columns to Text. Import values only, without formulas. CSV contains products only, without these instructions.")),
        };
        // The first row uses header style 1 in both cells and is shorter. Later rows put the title
        // in bold style 10 and alternate the body between style 2 and the filled style 6 by row
        // index. No freeze pane is set.
        return new XElement(Ns + "worksheet", View(english, false), Columns([29, 105]),
            new XElement(Ns + "sheetData", notes.Select((note, index) => new XElement(Ns + "row", new XAttribute("r", index + 1), new XAttribute("ht", index == 0 ? 48 : 66), new XAttribute("customHeight", 1), Cell(0, index + 1, note.Item1, index == 0 ? 1 : 10), Cell(1, index + 1, note.Item2, index == 0 ? 1 : index % 2 == 0 ? 2 : 6)))));
    }
}
