// Stand-in for the platform's entry controls (assembly WpfControls): text boxes whose text is
// parsed into a bindable value when they lose focus or Enter is pressed.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;

namespace PrisaDex.WpfControls;

/// <summary>
/// Entry of a temperature such as "290 K"; a number alone keeps the units of the current value.
/// </summary>
public class TemperatureEntryUserControl : UserControl
{
    public static readonly DependencyProperty TemperatureProperty = DependencyProperty.Register(nameof(Temperature),
        typeof(Temperature), typeof(TemperatureEntryUserControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((TemperatureEntryUserControl)d).ShowValue()));

    public TemperatureEntryUserControl()
    {
        Content = TemperatureTextBox;
        Entry.ParseOnCommit(TemperatureTextBox, ParseText);
    }

    public TextBox TemperatureTextBox { get; } = new();

    public Temperature? Temperature
    {
        get => (Temperature?)GetValue(TemperatureProperty);
        set => SetValue(TemperatureProperty, value);
    }

    private void ShowValue() => TemperatureTextBox.Text = Temperature?.ToString() ?? string.Empty;

    private void ParseText()
    {
        try
        {
            Temperature = string.IsNullOrWhiteSpace(TemperatureTextBox.Text)
                ? null
                : Temperature.Parse(TemperatureTextBox.Text, Temperature?.Units ?? TemperatureUnits.Kelvin);
        }
        catch (FormatException)
        {
            ShowValue();
        }
    }
}

/// <summary>
/// Entry of a number in fixed units, which are shown beside it.
/// </summary>
public class GenericUnitsEntryControl : UserControl
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double?),
        typeof(GenericUnitsEntryControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((GenericUnitsEntryControl)d).ShowValue()));

    public static readonly DependencyProperty UnitsProperty = DependencyProperty.Register(nameof(Units), typeof(string),
        typeof(GenericUnitsEntryControl), new PropertyMetadata(string.Empty, (d, e) => ((GenericUnitsEntryControl)d).unitsLabel.Text = (string)e.NewValue));

    private readonly TextBlock unitsLabel = new() { Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };

    public GenericUnitsEntryControl()
    {
        DockPanel panel = new();
        DockPanel.SetDock(unitsLabel, Dock.Right);
        panel.Children.Add(unitsLabel);
        panel.Children.Add(TextBox);
        Content = panel;
        Entry.ParseOnCommit(TextBox, ParseText);
    }

    public TextBox TextBox { get; } = new();

    public double? Value
    {
        get => (double?)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public string Units
    {
        get => (string)GetValue(UnitsProperty);
        set => SetValue(UnitsProperty, value);
    }

    private void ShowValue() => TextBox.Text = Value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

    private void ParseText()
    {
        if (string.IsNullOrWhiteSpace(TextBox.Text))
        {
            Value = null;
        }
        else if (double.TryParse(TextBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
        {
            Value = value;
        }
        else
        {
            ShowValue();
        }
    }
}

internal static class Entry
{
    /// <summary>
    /// Parses the text when the box loses focus or Enter is pressed.
    /// </summary>
    public static void ParseOnCommit(TextBox textBox, Action parse)
    {
        textBox.LostFocus += (_, _) => parse();
        textBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                parse();
            }
        };
    }
}
