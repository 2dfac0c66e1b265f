// Stand-in for OxyPlot.Wpf, which the NuGet mirror does not serve. The real package's PlotView is a
// chart renderer; this one is a plain WPF Control that holds the bound PlotModel and draws nothing.
using System.Windows;
using System.Windows.Controls;

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView));

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }
    }
}
