namespace Bravivia.Core;

/// <summary>
/// خطأ عمل متوقّع لا يُعدّ خطأ نظام. من أمثلته كيان غير موجود أو مخالفة لقاعدة من قواعد الأعمال.
/// </summary>
public sealed class BusinessException : Exception
{
    /// <summary>
    /// Passes the message straight to Exception; no inner exception is kept.
    /// </summary>
    public BusinessException(string message) : base(message) { }
}
