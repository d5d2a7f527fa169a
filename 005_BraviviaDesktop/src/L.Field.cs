using Bravivia.Core;

namespace Bravivia.Desktop;

/// <summary>
/// Flag takes priority over Choices and Secret. A checkbox field is ticked only when Value is
/// exactly "1".
/// Password and Yes are other callers' names for Secret and Flag.
/// </summary>
record Field(string Key, string Label, string Value = "",
    IReadOnlyList<Choice>? Choices = null, bool Secret = false, bool Flag = false,
    bool Long = false, bool Editable = false, bool Numeric = false, bool Password = false, bool Yes = false)
{
    public bool Secret { get; init; } = Secret || Password;
    public bool Flag { get; init; } = Flag || Yes;
}
