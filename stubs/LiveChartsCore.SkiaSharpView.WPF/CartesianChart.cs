// Stand-in for the chart control of the LiveChartsCore.SkiaSharpView.WPF package, which the NuGet
// registry here does not serve. It holds the three properties the panel binds and draws nothing.
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace LiveChartsCore.SkiaSharpView.WPF
{
    public class CartesianChart : Control
    {
        public static readonly DependencyProperty SeriesProperty =
            DependencyProperty.Register(nameof(Series), typeof(IEnumerable), typeof(CartesianChart));

        public static readonly DependencyProperty XAxesProperty =
            DependencyProperty.Register(nameof(XAxes), typeof(IEnumerable), typeof(CartesianChart));

        public static readonly DependencyProperty YAxesProperty =
            DependencyProperty.Register(nameof(YAxes), typeof(IEnumerable), typeof(CartesianChart));

        public IEnumerable Series
        {
            get => (IEnumerable)GetValue(SeriesProperty);
            set => SetValue(SeriesProperty, value);
        }

        public IEnumerable XAxes
        {
            get => (IEnumerable)GetValue(XAxesProperty);
            set => SetValue(XAxesProperty, value);
        }

        public IEnumerable YAxes
        {
            get => (IEnumerable)GetValue(YAxesProperty);
            set => SetValue(YAxesProperty, value);
        }
    }
}
