/*
 * Shows a CalendarDatePicker and a 24-hour TimePicker with five-minute steps side by side. Value
 * joins the date with the time, and the time counts only while the time picker is visible.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace WelsaTor.Components;

/// Datum und, wenn gewünscht, Uhrzeit in einem Feld.
public sealed class DateTimePicker : UserControl
{
    private readonly CalendarDatePicker _date = new() { MinWidth = 150 };
    private readonly TimePicker _time = new() { ClockIdentifier = "24HourClock", MinuteIncrement = 5 };

    public DateTimePicker(DateTime value)
    {
        Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _date, _time } };
        Value = value;
    }

    public DateTime Value
    {
        // With no date chosen, today is used. With ShowTime off, the time is midnight even if the
        // picker holds one.
        get => (_date.SelectedDate ?? DateTime.Today).Date + (ShowTime ? _time.SelectedTime ?? TimeSpan.Zero : TimeSpan.Zero);
        set { _date.SelectedDate = value.Date; _time.SelectedTime = value.TimeOfDay; }
    }

    public bool ShowTime
    {
        get => _time.IsVisible;
        set => _time.IsVisible = value;
    }
}
