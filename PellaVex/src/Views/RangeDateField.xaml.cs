using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PellaVex.Helpers;

namespace PellaVex.Views;

/// <summary>
/// A date-range field: a styled field, with presets and a calendar opening in a popup beneath it.
///
/// Whoever hosts the field binds two dates and is told about a commit through ApplyCommand.
/// The picking rules live in DateRangePresets / DateRangeSelection; this control is the
/// WPF skin over them.
/// </summary>
public partial class RangeDateField : UserControl
{
    public static readonly DependencyProperty BeginDateProperty =
        DependencyProperty.Register(nameof(BeginDate), typeof(DateTime), typeof(RangeDateField),
            new FrameworkPropertyMetadata(DateTime.Today, OnDateChanged));

    public static readonly DependencyProperty EndDateProperty =
        DependencyProperty.Register(nameof(EndDate), typeof(DateTime), typeof(RangeDateField),
            new FrameworkPropertyMetadata(DateTime.Today, OnDateChanged));

    /// <summary>Invoked with a <see cref="DateRange"/> when the user commits a range.</summary>
    public static readonly DependencyProperty ApplyCommandProperty =
        DependencyProperty.Register(nameof(ApplyCommand), typeof(ICommand), typeof(RangeDateField));

    /// <summary>True while the calendar selection is being painted.</summary>
    private bool _painting;

    private readonly DateRangeSelection _pick = new();

    public RangeDateField()
    {
        InitializeComponent();
        // Setting the label in the constructor would come too early, so it is refreshed on Loaded.
        // Date changes made before then return early in RefreshLabel.
        Loaded += (_, _) => RefreshLabel();
    }

    public DateTime BeginDate
    {
        get => (DateTime)GetValue(BeginDateProperty);
        set => SetValue(BeginDateProperty, value);
    }

    public DateTime EndDate
    {
        get => (DateTime)GetValue(EndDateProperty);
        set => SetValue(EndDateProperty, value);
    }

    public ICommand? ApplyCommand
    {
        get => (ICommand?)GetValue(ApplyCommandProperty);
        set => SetValue(ApplyCommandProperty, value);
    }

    private static void OnDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((RangeDateField)d).RefreshLabel();
    }

    private void RefreshLabel()
    {
        // OnDateChanged can run for a binding set while the template is still loading, before
        // Label exists.
        if (Label == null)
        {
            return;
        }

        Label.Text = DateRangePresets.Format(BeginDate, EndDate);
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        // Each time the popup opens, any half-picked range is dropped and picking restarts from
        // the bound dates.
        _pick.Reset(BeginDate, EndDate);
        Paint(_pick.Begin, _pick.End);
        Cal.DisplayDate = _pick.Begin;
        Hint.Visibility = Visibility.Collapsed;

        PresetList.ItemsSource = DateRangePresets.Names
            .Select(name =>
            {
                DateRange range = DateRangePresets.Build(name, DateTime.Today);
                // A preset is shown as active when the range it builds for today matches the
                // current dates exactly.
                return new PresetRow(name, range.SameAs(BeginDate, EndDate));
            })
            .ToList();

        Pop.IsOpen = true;
    }

    private void OnPreset(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string name })
        {
            return;
        }

        // Presets are worked out from today at the time of the click, so a popup left open across
        // midnight still gives current ranges.
        DateRange range = DateRangePresets.Build(name, DateTime.Today);
        Commit(range.Begin, range.End);
    }

    /// <summary>
    /// A click in the calendar, taken at PreviewMouseLeftButtonDown. Only a cell that carries a
    /// date counts; any other click is left to the calendar.
    /// </summary>
    private void OnCalendarDown(object sender, MouseButtonEventArgs e)
    {
        if (FindDay(e.OriginalSource as DependencyObject)?.DataContext is not DateTime date)
        {
            return;
        }

        // The click is marked handled so the calendar's own range selection does not fight the
        // two-click pick painted here.
        e.Handled = true;

        // Click returns true only on the second click, which completes the range; that range is
        // then committed and the popup closes.
        if (_pick.Click(date))
        {
            Commit(_pick.Begin, _pick.End);
            return;
        }

        // After the first click only the start day is painted, and the hint asks for the end date.
        Paint(date, date);
        Hint.Visibility = Visibility.Visible;
    }

    private void Commit(DateTime begin, DateTime end)
    {
        Pop.IsOpen = false;
        Hint.Visibility = Visibility.Collapsed;
        // The bound dates are not set here. The host gets the range through ApplyCommand and
        // updates the dates itself, and the label follows.
        ApplyCommand?.Execute(new DateRange(begin, end));
    }

    private void Paint(DateTime begin, DateTime end)
    {
        // Changing SelectedDates raises calendar selection events, so this flag stops painting
        // from starting again while it is already running.
        if (_painting)
        {
            return;
        }

        _painting = true;
        Cal.SelectedDates.Clear();
        // AddRange is given whole dates so that a time part on a bound value does not affect the
        // painted range.
        Cal.SelectedDates.AddRange(begin.Date, end.Date);
        _painting = false;
    }

    /// <summary>
    /// The day cell the click started in, or null when it started elsewhere in the calendar.
    /// </summary>
    private static CalendarDayButton? FindDay(DependencyObject? source)
    {
        for (DependencyObject? o = source; o != null; o = VisualParents.Parent(o))
        {
            if (o is CalendarDayButton day)
            {
                return day;
            }

            // Stop at the calendar itself or a month/year button.
            if (o is Calendar or CalendarButton)
            {
                return null;
            }
        }

        return null;
    }

    private sealed class PresetRow(string name, bool active)
    {
        public string Name { get; } = name;
        public bool Active { get; } = active;
    }
}
