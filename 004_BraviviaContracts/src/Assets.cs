namespace Bravivia.Contracts;

/// <summary>إدخال أصل جديد.</summary>
public sealed record AssetInput(
    string Name,
    string Category,
    long Cost,
    string Purchased,
    int LifeMonths,
    string Method,
    long Residual = 0,
    string Funding = "3000",
    string Note = "");

/// <summary>تعديل بيانات أصل قائم: الاسم والفئة والملاحظة والحالة.</summary>
public sealed record AssetEditInput(long Id, string Name, string Category, string Note, bool Active = true);

/// <summary>
/// Through is kept as a string; an AssetId of null leaves the run unrestricted to one asset, while
/// a value names a single asset.
/// </summary>
public sealed record DepreciateInput(string Through, long? AssetId = null);
