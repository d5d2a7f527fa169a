using Bravivia.Core;

namespace Bravivia.Desktop;

/// <summary>
/// Flag takes priority over Choices and Secret. A checkbox field is ticked only when Value is
/// exactly "1".
/// </summary>
record Field(string Key, string Label, string Value = "",
    IReadOnlyList<Choice>? Choices = null, bool Secret = false, bool Flag = false,
    bool Long = false, bool Editable = false, bool Numeric = false);
