namespace Bravivia.Core;

/// <summary>
/// هوية المستخدم المصادَق: المعرّف واسم الدخول والاسم والدور.
/// </summary>
public record Session(long Id, string Username, string Name, string Role);
