/*
 * Builds in code a row with the label « Échelle », a text box and a « % » sign, the box bound to
 * the InsertScalePercent property of the data context it inherits.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace JalneLor.App.Views;

/// <summary>The scale of the selected inserted piece, in percent: a label and its text box.</summary>
public class InsertScaleField : UserControl
{
    public TextBox Box { get; } = new() { Width = 70, HorizontalContentAlignment = HorizontalAlignment.Right };

    public InsertScaleField()
    {
        // The source gets the value only when the box loses focus; "0.#" shows 87.5 as « 87.5 »
        // and 100 as « 100 ».
        Box.SetBinding(TextBox.TextProperty, new Binding("InsertScalePercent") { StringFormat = "0.#", UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
        var row = new DockPanel();
        var unit = new TextBlock { Text = " %", VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(unit, Dock.Right);
        row.Children.Add(unit);
        var label = new TextBlock { Text = JalneLor.Core.I18n.Loc.T("Échelle"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        DockPanel.SetDock(label, Dock.Left);
        row.Children.Add(label);
        // As the last child, the box fills the space between the label and the unit added before
        // it.
        DockPanel.SetDock(Box, Dock.Right);
        row.Children.Add(Box);
        Content = row;
    }
}
