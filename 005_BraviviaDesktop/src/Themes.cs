/*
 * Holds a fixed table of color palettes and switches the application's shared brush resources to
 * the one chosen by id. Apply finds the palette, records its id in Current and writes fresh
 * brushes under five base keys and four status keys. Brush reads a resource back by key, Multi
 * reads the Current palette, and ButtonRole maps a button label to one of those resource keys.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Bravivia.Desktop;

/// <summary>لوحات ألوان تعتمدها الواجهة؛ تُطبَّق بتغيير فرش الموارد المشتركة.</summary>
internal static class Themes
{
    /// <summary>
    /// The first twelve entries pass seven values and leave the four status colors unset. The last
    /// six supply Success, Danger, Warning and Info too.
    /// </summary>
    public static readonly Palette[] Palettes =
    [
        // لون واحد في كل الواجهة
        new("teal", "أخضر زمردي", "#087F75", "#E4EFEC", "#113739", "#235957", "#F3F6F5"),
        new("blue", "أزرق", "#1D4ED8", "#E8EFFD", "#162C51", "#294C82", "#F3F6FC"),
        new("purple", "بنفسجي", "#6D28D9", "#F0E9FD", "#302044", "#513773", "#F7F4FC"),
        new("coffee", "بني القهوة", "#79533A", "#F1EAE3", "#342820", "#594332", "#F8F5F1"),
        new("rose", "وردي", "#BE185D", "#FCE8F0", "#472333", "#73384F", "#FCF5F8"),
        new("orange", "برتقالي", "#C2410C", "#FFF0E5", "#462C20", "#75442B", "#FCF6F0"),
        new("cyan", "سماوي", "#0E7490", "#E5F5FA", "#173D48", "#235E70", "#F2F9FB"),
        new("indigo", "نيلي", "#4338CA", "#ECEBFD", "#262443", "#45406D", "#F6F5FC"),
        new("forest", "أخضر غامق", "#166534", "#E8F3EB", "#203729", "#335B40", "#F4F9F5"),
        new("wine", "عنابي", "#9F1239", "#FBE8EE", "#42232D", "#6D3446", "#FCF5F7"),
        new("gold", "ذهبي", "#854D0E", "#FAF2DE", "#3D3220", "#685335", "#FAF8F1"),
        new("graphite", "رمادي", "#334155", "#E9EEF4", "#252E3B", "#414F62", "#F5F7FA"),

        // ألوان متعددة في الواجهة: نجاح وخطر وتحذير ومعلومات بألوان مستقلة
        new("multi-bootstrap", "ألوان عملية", "#0D6EFD", "#E9F0FE", "#162C51", "#294C82", "#F4F6FA", "#198754", "#DC3545", "#B77900", "#087F9C"),
        new("multi-ocean", "المحيط", "#0369A1", "#E6F3FA", "#0B3044", "#15526C", "#F1F8FB", "#047857", "#BE123C", "#A16207", "#6D28D9"),
        new("multi-aurora", "الشفق", "#7C3AED", "#F0EBFC", "#27203F", "#4F3B6B", "#F8F5FC", "#0F766E", "#DB2777", "#B45309", "#2563EB"),
        new("multi-citrus", "ألوان مشرقة", "#C2410C", "#FFF0E5", "#342B27", "#644837", "#FFF9F2", "#15803D", "#BE123C", "#A16207", "#0284C7"),
        new("multi-ruby", "الياقوت", "#BE123C", "#FCECF1", "#372431", "#673747", "#FBF5F7", "#0F766E", "#B91C1C", "#A16207", "#4338CA"),
        new("multi-slate", "ألوان هادئة", "#334155", "#EDF1F6", "#17212F", "#3E5069", "#F5F7FA", "#047857", "#B91C1C", "#A16207", "#1D4ED8")
    ];

    /// <summary>
    /// Multi looks this id up with First, so it must always name an entry in Palettes. Apply keeps
    /// that true by storing the id of the palette it actually found.
    /// </summary>
    public static string Current { get; private set; } = "blue";

    public static Brush Brush(string key)
        => (Brush)Application.Current.Resources[key];

    public static void Apply(string id)
    {
        // An unknown or null id falls back to the blue palette. For example, Apply("green")
        // applies blue and sets Current to "blue".
        var p = Palettes.FirstOrDefault(x => x.Id == id) ?? Palettes.First(x => x.Id == "blue");
        Current = p.Id;
        // Each key gets a new brush object rather than a changed one. ConvertFromString throws if
        // a hex string is malformed.
        foreach (var (key, hex) in new[]
        {
            ("Accent", p.Accent), ("AccentSoft", p.Soft), ("Sidebar", p.Sidebar),
            ("NavSelected", p.Selected), ("PageBackground", p.Background)
        })
            Application.Current.Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

        // Palettes with no status colors give all four keys the Accent color, so status-colored
        // elements then match the accent.
        foreach (var (key, hex) in new[]
        {
            ("Success", p.Success ?? p.Accent), ("Danger", p.Danger ?? p.Accent),
            ("Warning", p.Warning ?? p.Accent), ("Info", p.Info ?? p.Accent)
        })
            Application.Current.Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }

    /// <summary>هل اللوحة الحالية متعددة الألوان.</summary>
    public static bool Multi => Palettes.First(p => p.Id == Current).Multi;

    /// <summary>
    /// The tests run in order and the first match wins, so a label containing both "حذف" and "حفظ"
    /// gets "Danger". A label with none of the words gets "Accent". Every result is a resource key
    /// that Apply writes.
    /// </summary>
    public static string ButtonRole(string label) =>
        label.Contains("حذف") || label.Contains("أرشفة") ? "Danger" :
        label.Contains("مرتجع") || label.Contains("عكس") ? "Warning" :
        label.Contains("حفظ") || label.Contains("اعتماد") || label.Contains("إضافة") || label.Contains("دخول") ? "Success" :
        label.Contains("تصدير") || label.Contains("عرض") || label.Contains("تحديث") ? "Info" : "Accent";
}
