// Stand-in for Syncfusion SfSchedule for Xamarin.Forms (not served here): a month view with the selected day's
// agenda, built as real Forms views (Labels, and views from AgendaItemTemplate) so the phone can print and tap it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Syncfusion.Licensing;
using Xamarin.Forms;

namespace Syncfusion.SfSchedule.XForms
{
    /// <summary>
    /// Only the month view exists here. SfSchedule also offers day, week, work-week and timeline
    /// views.
    /// </summary>
    public enum ScheduleView { MonthView }

    public class HeaderStyle
    {
        public double FontSize { get; set; }
        public FontAttributes FontAttributes { get; set; }
    }

    public class AgendaViewStyle
    {
        public double HeaderHeight { get; set; } = 50;
    }

    public class MonthViewSettings
    {
        public bool ShowAgendaView { get; set; }
        public int AppointmentIndicatorCount { get; set; } = 3;
        public DataTemplate AgendaItemTemplate { get; set; }
        public AgendaViewStyle AgendaViewStyle { get; set; } = new AgendaViewStyle();
    }

    public class ScheduleAppointmentMapping
    {
        public string StartTimeMapping { get; set; }
        public string EndTimeMapping { get; set; }
        public string ColorMapping { get; set; }
        public string NotesMapping { get; set; }
    }

    public class CellStyle
    {
        public Color BackgroundColor { get; set; }
    }

    /// <summary>
    /// These arguments carry only Datetime. The library's arguments also hold the appointments of
    /// the tapped cell.
    /// </summary>
    public class CellTappedEventArgs : EventArgs
    {
        public DateTime Datetime { get; internal set; }
    }

    public class MonthCellLoadedEventArgs : EventArgs
    {
        public DateTime date { get; internal set; }
        public CellStyle cellStyle { get; set; }
    }

    public class SfSchedule : ContentView
    {
        class Appointment
        {
            public object Item;
            public DateTime Start, End;
            public Color Color;
            public string Notes;
        }

        static readonly Dictionary<Color, string> colorNames = typeof(Color).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.FieldType == typeof(Color)).GroupBy(f => (Color)f.GetValue(null)).ToDictionary(g => g.Key, g => g.First().Name);

        IEnumerable dataSource;
        DateTime selectedDate = DateTime.Today;
        EventHandler<MonthCellLoadedEventArgs> monthCellLoaded;

        public SfSchedule()
        {
            Rebuild();
        }

        public double HeaderHeight { get; set; } = 50;
        public HeaderStyle HeaderStyle { get; set; } = new HeaderStyle();
        public ScheduleView ScheduleView { get; set; }
        public MonthViewSettings MonthViewSettings { get; set; } = new MonthViewSettings();
        public string Locale { get; set; }
        public int FirstDayOfWeek { get; set; } = 1; // 1 = Sunday ... 7 = Saturday
        /// <summary>
        /// This is never read here. SfSchedule lets appointments be dragged when it is true.
        /// </summary>
        public bool AllowAppointmentDrag { get; set; }
        public DateTime MinDisplayDate { get; set; }
        public DateTime MaxDisplayDate { get; set; }
        public ScheduleAppointmentMapping AppointmentMapping { get; set; }

        public DateTime SelectedDate
        {
            get => selectedDate;
            set { selectedDate = value; Rebuild(); }
        }

        public IEnumerable DataSource
        {
            get => dataSource;
            set
            {
                if (dataSource is INotifyCollectionChanged old)
                    old.CollectionChanged -= SourceChanged;
                dataSource = value;
                if (value is INotifyCollectionChanged changing)
                    changing.CollectionChanged += SourceChanged;
                Rebuild();
            }
        }

#pragma warning disable CS0067 // the phone has no double tap or long press
        public event EventHandler<CellTappedEventArgs> CellTapped, CellDoubleTapped, CellLongPressed;
#pragma warning restore CS0067

        public event EventHandler<MonthCellLoadedEventArgs> OnMonthCellLoadedEvent
        {
            add { monthCellLoaded += value; Rebuild(); }
            remove { monthCellLoaded -= value; Rebuild(); }
        }

        // A tap on a day cell (the renderer's entry point; the phone's `day` command).
        public void TapDay(DateTime date)
        {
            if ((MinDisplayDate != default(DateTime) && date < MinDisplayDate.Date) || (MaxDisplayDate != default(DateTime) && date > MaxDisplayDate))
                return;
            SelectedDate = date;
            CellTapped?.Invoke(this, new CellTappedEventArgs { Datetime = date });
        }

        void SourceChanged(object sender, NotifyCollectionChangedEventArgs e) => Rebuild();

        List<Appointment> Appointments()
        {
            var list = new List<Appointment>();
            if (dataSource == null)
                return list;
            var m = AppointmentMapping;
            foreach (object item in dataSource)
            {
                if (item == null)
                    continue;
                object Get(string name) => name == null ? null : item.GetType().GetProperty(name)?.GetValue(item);
                var a = new Appointment { Item = item, Start = Get(m?.StartTimeMapping ?? "StartTime") as DateTime? ?? default(DateTime) };
                a.End = Get(m?.EndTimeMapping ?? "EndTime") as DateTime? ?? a.Start;
                if (a.End < a.Start)
                    a.End = a.Start;
                a.Color = Get(m?.ColorMapping ?? "Color") is Color c ? c : Color.Default;
                a.Notes = Get(m?.NotesMapping ?? "Notes")?.ToString() ?? "";
                list.Add(a);
            }
            return list.OrderBy(a => a.Start).ToList();
        }

        static string ColorName(Color c) => colorNames.TryGetValue(c, out var n) ? n : c.ToHex();

        CultureInfo Culture()
        {
            try
            {
                return string.IsNullOrEmpty(Locale) ? CultureInfo.CurrentCulture : new CultureInfo(Locale);
            }
            catch (Exception)
            {
                return CultureInfo.CurrentCulture;
            }
        }

        void Rebuild()
        {
            var culture = Culture();
            var apps = Appointments();
            var first = new DateTime(selectedDate.Year, selectedDate.Month, 1);
            var root = new StackLayout { Spacing = 2 };
            root.Children.Add(new Label { Text = SyncfusionLicenseProvider.Notice, TextColor = Color.Red });
            var header = new Label { Text = first.ToString("MMMM yyyy", culture), FontAttributes = HeaderStyle?.FontAttributes ?? FontAttributes.None, HeightRequest = HeaderHeight };
            if (HeaderStyle != null && HeaderStyle.FontSize > 0)
                header.FontSize = HeaderStyle.FontSize;
            root.Children.Add(header);

            int firstDay = ((FirstDayOfWeek - 1) % 7 + 7) % 7;
            root.Children.Add(new Label { Text = string.Join(" ", Enumerable.Range(0, 7).Select(i => culture.DateTimeFormat.AbbreviatedDayNames[(firstDay + i) % 7])) });
            var grid = new Grid { RowSpacing = 1, ColumnSpacing = 1 };
            for (int i = 0; i < 7; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition());
            int offset = ((int)first.DayOfWeek - firstDay + 7) % 7, max = Math.Max(1, MonthViewSettings?.AppointmentIndicatorCount ?? 3);
            // Only the selected month's days get cells, so the cell-loaded event is never raised
            // for the leading and trailing days that SfSchedule's month grid shows.
            for (int d = 0; d < DateTime.DaysInMonth(first.Year, first.Month); d++)
            {
                var date = first.AddDays(d);
                var day = apps.Where(a => a.Start.Date <= date && date <= a.End.Date).ToList();
                string text = (date == selectedDate.Date ? "*" : "") + (d + 1);
                // Appointments appear as notes and color names in the cell text. SfSchedule draws
                // up to AppointmentIndicatorCount colored indicators instead.
                if (day.Count > 0)
                    text += ": " + string.Join(", ", day.Take(max).Select(a => a.Notes + " [" + ColorName(a.Color) + "]")) + (day.Count > max ? " +" + (day.Count - max) : "");
                var args = new MonthCellLoadedEventArgs { date = date };
                monthCellLoaded?.Invoke(this, args);
                var cell = new Label { Text = text };
                if (args.cellStyle != null)
                {
                    cell.BackgroundColor = args.cellStyle.BackgroundColor;
                    cell.Text += " (background " + ColorName(args.cellStyle.BackgroundColor) + ")";
                }
                var tap = new TapGestureRecognizer();
                tap.Tapped += (s, e) => TapDay(date);
                cell.GestureRecognizers.Add(tap);
                Grid.SetColumn(cell, (offset + d) % 7);
                Grid.SetRow(cell, (offset + d) / 7);
                grid.Children.Add(cell);
            }
            root.Children.Add(grid);

            var settings = MonthViewSettings;
            if (settings != null && settings.ShowAgendaView)
            {
                var agenda = new StackLayout { Spacing = 2 };
                if ((settings.AgendaViewStyle?.HeaderHeight ?? 50) > 0)
                    agenda.Children.Add(new Label { Text = selectedDate.ToString("D", culture) });
                var items = apps.Where(a => a.Start.Date <= selectedDate.Date && selectedDate.Date <= a.End.Date).ToList();
                if (items.Count == 0)
                    agenda.Children.Add(new Label { Text = "No Events" });
                foreach (var a in items)
                {
                    object content = settings.AgendaItemTemplate?.CreateContent();
                    var view = content as View ?? (content as ViewCell)?.View ?? new Label { Text = a.Notes };
                    view.BindingContext = a.Item;
                    agenda.Children.Add(view);
                }
                root.Children.Add(agenda);
            }
            Content = root;
        }
    }
}
