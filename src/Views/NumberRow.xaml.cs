/*
 * Keeps the last committed number in value and raises Committed only when a clamped new number
 * differs from it. Minus and plus step from value. Enter or loss of focus parses the box. SetValue
 * updates from outside without raising Committed.
 */
using System.Windows;
using System.Windows.Input;
using PingQi.Core;

namespace PingQi.Views;

/// <summary>
/// One labeled number with minus and plus buttons. A typed value is committed on
/// Enter or when the box loses focus, clamped to <see cref="Range"/>.
/// </summary>
public partial class NumberRow : System.Windows.Controls.UserControl
{
    int value;

    public PingQi.Core.IntRange Range     { get; set; } = new PingQi.Core.IntRange(0, 100);
    public event System.Action<int>? Committed;

    public NumberRow()
    {
        InitializeComponent();
    }

    public void SetLabels(string title, string unit)
    {
        TitleText.Text = title;
        UnitText.Text = unit;
    }

    /// While the box has keyboard focus, the text being typed is left alone.
    public void SetValue(int next)
    {
        value = next;
        if (!ValueBox.IsKeyboardFocusWithin) ValueBox.Text = next.ToString();
    }

    /// Values get clamped to the range, never flagged.
    void Commit(int next)
    {
        // With Range 0–100 and value 100, plus gives 101, which clamps to 100. That equals value,
        // so no event is raised, but the box still shows 100.
        next = Range.Clamp(next);
        ValueBox.Text = next.ToString();
        if (next == value) return;
        value = next;
        Committed?.Invoke(next);
    }

    void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e) => CommitText();

    void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Return) return;
        CommitText();
        // Marking the key handled keeps Enter from reaching any parent control.
        e.Handled = true;
    }

    void CommitText()
    {
        // Trim lets text such as " 25 " parse.
        if (int.TryParse(ValueBox.Text.Trim(), out var parsed)) Commit(parsed);
        else ValueBox.Text = value.ToString();     // garbage reverts to the saved value
    }

    void OnMinus(object sender, RoutedEventArgs e) => Commit(value - 1);

    void OnPlus(object sender, RoutedEventArgs e) => Commit(value + 1);
}
