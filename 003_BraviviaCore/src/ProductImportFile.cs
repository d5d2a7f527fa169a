/*
 * Turns a CSV or xlsx product file into a list of ProductImportRow values. The file is first read
 * into a matrix of string rows, the header row is matched to fixed field positions by Arabic or
 * English name, and each data row is then converted on its own. A row that fails validation is
 * still returned, with its error message and default values, so the caller can report problems per
 * row. Hard caps limit the work: 10 MB per file, 64 columns, 2048 characters per field and 10,000
 * products. The template writer uses the same header arrays.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
namespace Bravivia.Core;

public static class ProductImportFile
{
    public const int TemplateProductCount = 300;
    public static readonly string[] Headers = [
        "الاسم","الباركود","باركودات إضافية","التصنيف","وحدة التخزين",
        "السعر","الحد الأدنى","النوع","وحدة الشراء","عامل الشراء",
        "وحدة البيع","عامل البيع","سعر وحدة البيع","قائمة الأسعار"
    ];
    /// <summary>
    /// Matches Headers position by position. The field indexes used by Cell below refer to these
    /// positions: 0 is name, 4 is unit, 5 is price, 7 is kind and 12 is sale price.
    /// </summary>
    private static readonly string[] English = ["name", "barcode", "additional_barcodes", "category", "unit", "price", "minimum", "kind", "purchase_unit", "purchase_factor", "sale_unit", "sale_factor", "sale_price", "price_list"];
    /// <summary>
    /// Only the listed exception types are replaced by the generic message. A BusinessException
    /// raised during validation passes through with its own specific message.
    /// </summary>
    public static IReadOnlyList<ProductImportRow> Read(string path)
    { try { return ReadFile(path); } catch (Exception e) when (e is IOException or InvalidDataException or XmlException or DecoderFallbackException or OverflowException)
      { throw new BusinessException("تعذر قراءة ملف الاستيراد. تحقق من صيغة CSV / xlsx وسلامة الملف."); } }
    private static IReadOnlyList<ProductImportRow> ReadFile(string path)
    {
        // If the file is missing, FileInfo.Length throws FileNotFoundException, which is an
        // IOException, so Read turns it into the generic import error.
        if (new FileInfo(path).Length > 10 * 1024 * 1024) throw new BusinessException("حجم ملف الاستيراد يجب ألا يتجاوز 10 ميغابايت.");
        var extension = Path.GetExtension(path).ToLowerInvariant();
        var matrix = extension switch
        {
            ".csv" => ReadCsv(File.ReadAllText(path, new UTF8Encoding(false, true))),
            ".xlsx" => ReadExcel(path),
            _ => throw new BusinessException("اختر ملف CSV أو Excel بصيغة xlsx.")
        };
        if (matrix.Count < 2) throw new BusinessException("ملف الاستيراد لا يحتوي أصنافًا.");
        // map[k] holds the field index for file column k, or -1 when the header is not recognized.
        // The Arabic names are tried first. For example, the header " Price " trims to "Price",
        // matches nothing in Headers, and matches English position 5.
        var map = matrix[0].Select(h => { var i = Array.FindIndex(Headers, n => n.Equals(h.Trim(), StringComparison.OrdinalIgnoreCase)); return i < 0 ? Array.FindIndex(English, n => n.Equals(h.Trim(), StringComparison.OrdinalIgnoreCase)) : i; }).ToArray();
        // Name, unit and price must be present. A recognized field may appear only once, so a file
        // with both "price" and "السعر" fails. Unrecognized columns (-1) are ignored.
        if (!map.Contains(0) || !map.Contains(4) || !map.Contains(5) || map.Where(i => i >= 0).Distinct().Count() != map.Count(i => i >= 0))
            throw new BusinessException("يلزم الاسم ووحدة التخزين والسعر، دون أعمدة مكررة. استخدم القالب، وضع الأصناف في أول ورقة مرئية.");
        // Returns "" when the field has no column or the row is shorter than the header, so ragged
        // rows do not throw.
        string Cell(int column, in (int[] map, string[] row) x) { var i = Array.IndexOf(x.map, column); return i >= 0 && i < x.row.Length ? x.row[i].Trim() : ""; }
        // An empty cell yields the fallback. Any BusinessException raised while parsing is
        // recorded on the row by the catch below.
        decimal Number(int column, decimal fallback, in (int[] map, string[] row) x) => Cell(column, x).Length == 0 ? fallback : Money.Parse(Cell(column, x));
        var rows = new List<ProductImportRow>();
        // Index 0 is the header row. r + 1 gives a 1-based row number with the header as row 1, so
        // matrix[1] is reported as row 2.
        for (var r = 1; r < matrix.Count; r++)
        {
            var row = matrix[r];
            // A blank row is skipped, but the rows after it keep their matrix-based numbers.
            if (row.All(string.IsNullOrWhiteSpace)) continue;
            try
            {
                // The kind is compared in lowercase, so "Stock" and "stock" both match. An empty
                // kind defaults to stock.
                string kind = Cell(7, (map, row)).ToLowerInvariant() switch { "stock" or "مخزون" or "" => "stock", "raw" or "raw material" or "raw materials" or "مادة خام" or "مواد خام" => "raw", "محضّر" or "recipe" or "وصفة" => "recipe", "خدمة" or "service" => "service", _ => throw new BusinessException("النوع مخزون أو مادة خام أو وصفة أو خدمة.") };
                // Purchase and sale factors default to 1, while price and minimum default to 0. An
                // empty sale price stays null instead of 0. The final null means the row has no
                // error.
                rows.Add(new(r + 1, Cell(0, (map, row)), Cell(1, (map, row)), Cell(2, (map, row)), Cell(3, (map, row)), Cell(4, (map, row)), Number(5, 0, (map, row)), Number(6, 0, (map, row)), kind, Cell(8, (map, row)), Number(9, 1, (map, row)), Cell(10, (map, row)), Number(11, 1, (map, row)), Cell(12, (map, row)).Length == 0 ? null : Number(12, 0, (map, row)), Cell(13, (map, row)), null));
            }
            catch (BusinessException e)
            {
                // The error row keeps the text fields that identify the product and resets kind,
                // numbers and units to defaults. These Cell calls only trim text, so they cannot
                // throw again here.
                rows.Add(new(r + 1, Cell(0, (map, row)), Cell(1, (map, row)), Cell(2, (map, row)), Cell(3, (map, row)), Cell(4, (map, row)), 0, 0, "stock", "", 1, "", 1, null, "", e.Message));
            }
        }
        // rows.Count is 0 here when every data row was blank.
        if (rows.Count == 0 || rows.Count > 10_000) throw new BusinessException("استورد من 1 إلى 10,000 صنف في الملف.");
        return rows;
    }
    private static List<string[]> ReadCsv(string text)
    {
        var header = text.Split('\n', 2)[0];
        // The delimiter is the comma, semicolon or tab that appears most often in the first line.
        // Ties keep that order because the sort is stable: "a;b,c" picks the comma.
        var delimiter = new[] { ',', ';', '\t' }.OrderByDescending(c => header.Count(x => x == c)).First();
        // quoted means the parser is inside quotes. closed means a quoted field has just ended, so
        // only whitespace may follow before the next delimiter.
        var rows = new List<string[]>(); var cells = new List<string>(); var value = new StringBuilder(); var quoted = false; var closed = false;
        void finish() { cells.Add(value.ToString()); value.Clear(); closed = false; if (cells.Count > 64) throw new BusinessException("عدد أعمدة الملف كبير."); }
        // The limit is 10,001 records, which allows one header row plus 10,000 products.
        void row() { finish(); rows.Add(cells.ToArray()); cells.Clear(); if (rows.Count > 10_001) throw new BusinessException("الملف يتجاوز 10,000 صنف."); }
        // Inside quotes, a doubled quote gives one literal quote. A quote may open a field only at
        // its start. Whitespace after the closing quote is dropped. For example, "a""b" ,x gives
        // the two cells a"b and x. A line break inside quotes stays in the value, and CRLF counts
        // as a single break.
        for (var i = 0; i < text.Length; i++) { var c = text[i]; if (c == '"') { if (quoted && i + 1 < text.Length && text[i + 1] == '"') { value.Append('"'); i++; } else if (quoted) { quoted = false; closed = true; } else if (value.Length == 0 && !closed) quoted = true; else throw new BusinessException("تنسيق علامات الاقتباس في CSV غير صالح."); } else if (!quoted && c == delimiter) finish(); else if (!quoted && c is '\r' or '\n') { if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++; row(); } else { if (closed && !char.IsWhiteSpace(c)) throw new BusinessException("تنسيق CSV غير صالح بعد علامة الاقتباس."); if (!closed) value.Append(c); } if (value.Length > 2048) throw new BusinessException("حقل الاستيراد طويل جدًا."); }
        // A last record with no trailing newline is added here. After a trailing newline both
        // value and cells are empty, so no empty record is added.
        if (quoted) throw new BusinessException("علامة اقتباس غير مغلقة في CSV."); if (value.Length > 0 || cells.Count > 0) row(); return rows;
    }
    private static List<string[]> ReadExcel(string path)
    {
        using var zip = System.IO.Compression.ZipFile.OpenRead(path);
        // Checks the entry count and the total uncompressed size before any part is parsed.
        if (zip.Entries.Count > 2000 || zip.Entries.Sum(e => e.Length) > 32 * 1024 * 1024) throw new BusinessException("ملف Excel كبير بعد فك ضغطه.");
        // A missing part gives a BusinessException. DTDs are refused, external resolution is
        // disabled, and document size is capped.
        static XDocument LoadPart(System.IO.Compression.ZipArchive z, string name) { using var s = (z.GetEntry(name) ?? throw new BusinessException("ملف Excel غير مكتمل.")).Open(); using var r = XmlReader.Create(s, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32 * 1024 * 1024 }); return XDocument.Load(r); }
        // Uses the first sheet, in workbook order, whose state is neither hidden nor veryHidden.
        var visibleSheet = LoadPart(zip, "xl/workbook.xml").Descendants().Where(e => e.Name.LocalName == "sheet" && (string?)e.Attribute("state") is not ("hidden" or "veryHidden")).FirstOrDefault() ?? throw new BusinessException("لا توجد ورقة Excel مرئية.");
        var rel = visibleSheet.Attributes().FirstOrDefault(a => a.Name.LocalName == "id")?.Value;
        var relationships = LoadPart(zip, "xl/_rels/workbook.xml.rels").Root?.Elements().ToArray() ?? [];
        // Resolves a relationship target against xl/workbook.xml, so both "worksheets/sheet1.xml"
        // and "/xl/worksheets/sheet1.xml" become "xl/worksheets/sheet1.xml". A target that
        // resolves to another host is rejected.
        string? Target(string target) { var uri = new Uri(new Uri("https://package.invalid/xl/workbook.xml"), target); return uri.Host != "package.invalid" ? throw new BusinessException("لا يمكن قراءة ورقة خارج ملف Excel.") : Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/')); }
        var sheet = relationships.FirstOrDefault(e => e.Attribute("Id")?.Value == rel)?.Attribute("Target")?.Value ?? throw new BusinessException("ورقة Excel غير مكتملة.");
        var sharedTarget = relationships.FirstOrDefault(e => ((string?)e.Attribute("Type"))?.EndsWith("/sharedStrings", StringComparison.Ordinal) == true)?.Attribute("Target")?.Value;
        // Each si element becomes one string made of its t text, without phonetic rPh runs, so
        // shared index i matches the i-th si.
        var shared = sharedTarget is null ? [] : LoadPart(zip, Target(sharedTarget)!).Descendants().Where(e => e.Name.LocalName == "si").Select(e => string.Concat(e.Descendants().Where(t => t.Name.LocalName == "t" && !t.Ancestors().Any(a => a.Name.LocalName == "rPh")).Select(t => t.Value))).ToArray();
        var result = new List<string[]>();
        foreach (var row in LoadPart(zip, Target(sheet)!).Descendants().Where(e => e.Name.LocalName == "row"))
        {
            var values = new SortedDictionary<int, string>(); var next = 0;
            foreach (var cell in row.Elements().Where(e => e.Name.LocalName == "c"))
            {
                // A cell containing a formula is rejected instead of its cached value being read.
                if (cell.Elements().Any(e => e.Name.LocalName == "f")) throw new BusinessException("انسخ نتائج معادلات Excel كقيم قبل الاستيراد.");
                var reference = (string?)cell.Attribute("r"); var index = next;
                // Column letters become a zero-based index: "AB" is 1*26+2 = 28, minus 1 gives 27.
                // A cell with no r takes the column after the previous cell. The checked overflow
                // surfaces as the generic error from Read.
                if (reference is not null) { index = 0; foreach (var c in reference.TakeWhile(char.IsLetter)) index = checked(index * 26 + char.ToUpperInvariant(c) - 'A' + 1); index--; }
                if (index < 0 || index >= 64 || values.ContainsKey(index)) throw new BusinessException("أعمدة Excel غير صالحة أو تتجاوز 64 عمودًا.");
                next = index + 1;
                var raw = cell.Elements().FirstOrDefault(e => e.Name.LocalName == "v")?.Value ?? "";
                var type = (string?)cell.Attribute("t");
                var text = type switch
                {
                    "s" => int.TryParse(raw, out var i) && i >= 0 && i < shared.Length ? shared[i] : throw new BusinessException("نص Excel غير صالح."),
                    "inlineStr" => string.Concat(cell.Descendants().Where(e => e.Name.LocalName == "t").Select(e => e.Value)),
                    "n" => raw,
                    "e" => throw new BusinessException("يوجد خطأ في خلية Excel."),
                    _ => raw
                };
                // Numeric text is normalized: "1.5E2" becomes "150" and "12.50" becomes "12.5".
                if ((type is null || type == "n") && decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) text = number.ToString("0.############################", CultureInfo.InvariantCulture);
                if (text.Length > 2048) throw new BusinessException("حقل Excel طويل جدًا.");
                values[index] = text;
            }
            // Gaps between cells are filled with "". A row element with no cells adds nothing to
            // the matrix.
            if (values.Count > 0) { var cells = new string[values.Keys.Max() + 1]; Array.Fill(cells, ""); foreach (var pair in values) cells[pair.Key] = pair.Value; result.Add(cells); }
            if (result.Count > 10_001) throw new BusinessException("الملف يتجاوز 10,000 صنف.");
        }
        return result;
    }
    public static IReadOnlyList<ProductImportRow> DemoRows(string currency = "USD", string language = "ar") => ProductImportDemo.Create(currency, language);
    /// <summary>
    /// English headers are used only when language is "en" in any case. Every other language gets
    /// the Arabic headers.
    /// </summary>
    public static void WriteTemplate(string path, string currency = "USD", string language = "ar") => ProductImportTemplate.Write(path, currency, language, language.Equals("en", StringComparison.OrdinalIgnoreCase) ? English : Headers, DemoRows(currency, language));
}
