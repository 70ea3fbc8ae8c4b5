// Stand-in for LiveCharts.Wpf, written for ZalnoRix's ReportsPage: a chart control is a renderer,
// so these controls keep the series, axes and legend setting they are given and draw nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LiveCharts
{
    public class SeriesCollection : Collection<Wpf.Series>
    {
    }

    /// <summary>
    /// A plain list, so later changes reach no chart, unlike LiveCharts, whose ChartValues notifies
    /// of changes.
    /// </summary>
    public class ChartValues<T> : List<T>
    {
    }
}

namespace LiveCharts.Wpf
{
    public enum LegendLocation
    {
        None,
        Top,
        Bottom,
        Left,
        Right
    }

    public abstract class Series
    {
        public string Title { get; set; }
        public IEnumerable Values { get; set; }
    }

    public class LineSeries : Series
    {
        public Brush Stroke { get; set; }
        public Brush Fill { get; set; }
    }

    public class PieSeries : Series
    {
        public bool DataLabels { get; set; }
    }

    public class Axis : FrameworkElement
    {
        public static readonly DependencyProperty LabelsProperty =
            DependencyProperty.Register(nameof(Labels), typeof(IList<string>), typeof(Axis));

        public static readonly DependencyProperty LabelFormatterProperty =
            DependencyProperty.Register(nameof(LabelFormatter), typeof(Func<double, string>), typeof(Axis));

        public IList<string> Labels
        {
            get => (IList<string>)GetValue(LabelsProperty);
            set => SetValue(LabelsProperty, value);
        }

        public Func<double, string> LabelFormatter
        {
            get => (Func<double, string>)GetValue(LabelFormatterProperty);
            set => SetValue(LabelFormatterProperty, value);
        }
    }

    public abstract class Chart : Control
    {
        /// <summary>
        /// Get-only here, unlike LiveCharts.Wpf, where Series is a settable dependency property;
        /// callers can only add to it.
        /// </summary>
        public SeriesCollection Series { get; } = new SeriesCollection();
        public LegendLocation LegendLocation { get; set; }
    }

    public class CartesianChart : Chart
    {
        public Collection<Axis> AxisX { get; } = new Collection<Axis>();
        public Collection<Axis> AxisY { get; } = new Collection<Axis>();
    }

    public class PieChart : Chart
    {
    }
}
