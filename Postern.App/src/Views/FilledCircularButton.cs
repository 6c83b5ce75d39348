using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Postern.App.Views;

/// <summary>
/// A round filled button with its label and, under or beside it, a hint about the time it stands
/// for: the pick-a-time panel's primary action (WhenPrimary) and its "Custom" row. Pressing the
/// ring runs <see cref="Continue"/>; with none set, it opens a date and time picker that sets
/// <see cref="Value"/>.
/// </summary>
public sealed class FilledCircularButton : StackPanel
{
    private readonly Button _ring;
    private readonly TextBlock _label = new() { FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
    private readonly TextBlock _hint = new() { FontSize = 12, Opacity = 0.7 };
    private readonly CalendarDatePicker _date = new() { Header = "Day" };
    private readonly TimePicker _time = new() { Header = "Time" };
    private Func<DateTime, string>? _hintFor;
    private DateTime? _value;

    public FilledCircularButton()
    {
        Spacing = 6;
        _ring = new Button
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(28),
            HorizontalAlignment = HorizontalAlignment.Center,
            Content = new FontIcon { Glyph = "\uE823" },
        };
        if (Application.Current?.Resources.TryGetValue("AccentButtonStyle", out var style) == true && style is Style s)
            _ring.Style = s;
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { _label, _hint } };
        Children.Add(_ring);
        Children.Add(text);

        var picker = new Flyout { Content = new StackPanel { Spacing = 8, Children = { _date, _time } } };
        _date.DateChanged += (_, _) => TakePicked();
        _time.SelectedTimeChanged += (_, _) => TakePicked();
        _ring.Click += (_, _) =>
        {
            if (Continue is { } next) { next(); return; }
            var start = _value ?? DateTime.Now.AddHours(1);
            _date.Date = start.Date;
            _time.SelectedTime = start.TimeOfDay;
            picker.ShowAt(_ring);
        };
    }

    /// <summary>The ring itself, where a press (or a hold) lands.</summary>
    public FrameworkElement Ring => _ring;

    public string Label
    {
        get => _label.Text;
        set { _label.Text = value; AutomationProperties.SetName(_ring, value); }
    }

    /// <summary>Words the hint from the time the button stands for (now, until one is picked).</summary>
    public Func<DateTime, string>? Hint
    {
        get => _hintFor;
        set { _hintFor = value; ShowHint(); }
    }

    /// <summary>Label and hint beside the ring rather than under it.</summary>
    public bool Horizontal
    {
        get => Orientation == Orientation.Horizontal;
        set => Orientation = value ? Orientation.Horizontal : Orientation.Vertical;
    }

    /// <summary>What a press runs; null lets the press pick the time instead.</summary>
    public Action? Continue { get; set; }

    /// <summary>The time picked on the button, null until one is.</summary>
    public DateTime? Value
    {
        get => _value;
        set { _value = value; ShowHint(); }
    }

    private void TakePicked()
    {
        if (_date.Date is not { } day) return;
        Value = day.Date + (_time.SelectedTime ?? TimeSpan.FromHours(9));
    }

    private void ShowHint() => _hint.Text = _hintFor?.Invoke(_value ?? DateTime.Now) ?? "";
}
