/*
 * Record of an id, a name and string values per palette slot, with four optional slots defaulting
 * to null.
 */
using System.Windows;

namespace Bravivia.Desktop;

internal record Palette(string Id, string Name, string Accent, string Soft,
    string Sidebar, string Selected, string Background,
    string? Success = null, string? Danger = null, string? Warning = null, string? Info = null)
{
    /// <summary>
    /// Only Success is tested, so a palette with Danger, Warning or Info set but no Success reports
    /// false.
    /// </summary>
    public bool Multi => Success != null;
}
