// Stand-in for DynamicDataDisplay, the chart library, which no package registry serves. It holds
// only the members that ZalveLix calls. It keeps the chart's data, children and restrictions but
// draws nothing: it is a renderer.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Research.DynamicDataDisplay.ViewportRestrictions;

[assembly: XmlnsDefinition("http://research.microsoft.com/DynamicDataDisplay/1.0", "Microsoft.Research.DynamicDataDisplay")]
[assembly: XmlnsDefinition("http://research.microsoft.com/DynamicDataDisplay/1.0", "Microsoft.Research.DynamicDataDisplay.Charts")]

namespace Microsoft.Research.DynamicDataDisplay
{
    public class ChartPlotter : Control
    {
        public ChartPlotter()
        {
            Viewport = new Viewport2D();
            Children = new ObservableCollection<object>();
            MainCanvas = new Canvas();
            Legend = new Legend();
            HorizontalAxis = new HorizontalAxis(this);
        }

        public Viewport2D Viewport { get; private set; }
        public ObservableCollection<object> Children { get; private set; }
        public Canvas MainCanvas { get; private set; }
        public Legend Legend { get; private set; }
        public HorizontalAxis HorizontalAxis { get; private set; }
    }

    public class Viewport2D
    {
        public Viewport2D()
        {
            Restrictions = new List<IViewportRestriction>();
        }

        public bool AutoFitToView { get; set; }
        public List<IViewportRestriction> Restrictions { get; private set; }
    }

    public class Legend : Control
    {
    }

    public class HorizontalAxis
    {
        public HorizontalAxis(ChartPlotter plotter)
        {
            Plotter = plotter;
        }

        public ChartPlotter Plotter { get; private set; }
    }

    public class LineGraph
    {
    }

    public static class Plotter2DExtensions
    {
        /// <summary>
        /// This stub ignores the data source, color, thickness and description and adds an empty
        /// LineGraph, whereas the library builds a graph that draws the source with that pen and
        /// shows the description in the legend.
        /// </summary>
        public static LineGraph AddLineGraph(this ChartPlotter plotter, IPointDataSource dataSource, Color color, double thickness, string description)
        {
            LineGraph graph = new LineGraph();
            plotter.Children.Add(graph);
            return graph;
        }
    }
}

namespace Microsoft.Research.DynamicDataDisplay.DataSources
{
    public interface IPointDataSource
    {
    }

    public class ObservableDataSource<T> : IPointDataSource
    {
        public ObservableDataSource()
        {
            Collection = new ObservableCollection<T>();
        }

        public ObservableCollection<T> Collection { get; private set; }

        // Only drawing uses the mappings, and this stand-in draws nothing.
        public void SetXMapping(Func<T, double> mapping)
        {
        }

        public void SetYMapping(Func<T, double> mapping)
        {
        }

        // Adds the item on the dispatcher's thread, which owns the collection.
        public void AppendAsync(Dispatcher dispatcher, T item)
        {
            dispatcher.BeginInvoke((Action)(() => Collection.Add(item)));
        }
    }
}

namespace Microsoft.Research.DynamicDataDisplay.Charts
{
    public class MarkerPointsGraph
    {
        /// <summary>
        /// The data source is dropped here, while the library's graph keeps it as the source of the
        /// markers it draws.
        /// </summary>
        public MarkerPointsGraph(IPointDataSource dataSource)
        {
        }
    }

    public class HorizontalLine
    {
        public HorizontalLine(double value)
        {
            Value = value;
        }

        public double Value { get; set; }
        public Brush Stroke { get; set; }
    }
}

namespace Microsoft.Research.DynamicDataDisplay.ViewportRestrictions
{
    public interface IViewportRestriction
    {
        Rect Apply(Rect oldVisible, Rect newVisible, Viewport2D viewport);

        event EventHandler Changed;
    }
}
