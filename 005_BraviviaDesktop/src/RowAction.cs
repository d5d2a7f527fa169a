/*
 * Pairs a row action's label and callback with an optional shortcut key and modifiers, both
 * defaulting to none.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using Bravivia.Core;

namespace Bravivia.Desktop;

internal record RowAction(string Label, Action Run, Key Key = Key.None, ModifierKeys Modifiers = ModifierKeys.None);
