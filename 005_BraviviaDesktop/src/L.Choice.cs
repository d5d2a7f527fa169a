/*
 * Pairs a stored value with a label shown translated in lists.
 */
namespace Bravivia.Desktop;

record Choice(string Value, string Label)
{
    public override string ToString() => L.T(Label);
}
