// Stand-in for SkiaSharp.Views.Forms (SKGLView), FFImageLoading.Forms (CachedImage) and Syncfusion.SfChart.XForms (SfChart and its axes, series, behaviors).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using SkiaSharp;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKPaintGLSurfaceEventArgs : EventArgs
    {
        public SKPaintGLSurfaceEventArgs(SKSurface surface, SKImageInfo renderTarget) { Surface = surface; RenderTarget = renderTarget; }
        public SKSurface Surface { get; }
        public SKImageInfo RenderTarget { get; }
    }

    /// <summary>
    /// Unlike the SkiaSharp view, nothing is drawn on a GL surface: each frame goes to an
    /// off-screen raster surface that is always 1280 wide, whatever the layout.
    /// </summary>
    public class SKGLView : View
    {
        const int ScreenWidth = 1280, ScreenHeight = 720;  // the phone's landscape screen
        SKSurface surface;
        SKImageInfo info;
        bool pending;
        public event EventHandler<SKPaintGLSurfaceEventArgs> PaintSurface;

        public void InvalidateSurface()
        {
            if (pending) return;
            pending = true;
            Device.BeginInvokeOnMainThread(Paint);
        }

        void Paint()
        {
            pending = false;
            double h = HeightRequest > 0 ? HeightRequest : Parent is VisualElement p && p.HeightRequest > 0 ? p.HeightRequest : ScreenHeight;
            if (surface == null || info.Height != (int)h)
            {
                surface?.Dispose();
                info = new SKImageInfo(ScreenWidth, (int)h);
                surface = SKSurface.Create(info);
            }
            PaintSurface?.Invoke(this, new SKPaintGLSurfaceEventArgs(surface, info));
            surface.Canvas.Flush();
        }

        // stand-in only: the last frame drawn, for the phone's `shot`
        public SKImage Snapshot() => surface?.Snapshot();
    }
}

namespace FFImageLoading.Forms
{
    /// <summary>
    /// Unlike FFImageLoading's view, this one only holds Source: no image is loaded, cached or
    /// drawn.
    /// </summary>
    public class CachedImage : View
    {
        public ImageSource Source { get; set; }
    }
}

namespace Syncfusion.SfChart.XForms
{
    public enum AxisElementPosition { Inside, Outside }

    public class ChartLineStyle
    {
        public Color StrokeColor { get; set; }
        public double StrokeWidth { get; set; } = 1;
    }

    public class ChartAxisTickStyle
    {
        public double TickSize { get; set; } = 8;
    }

    public class ChartAxisLabelStyle
    {
        public Color TextColor { get; set; }
        public double Margin { get; set; }
        public string LabelFormat { get; set; }
        public AxisElementPosition LabelsPosition { get; set; } = AxisElementPosition.Outside;
    }

    public class ChartAxis
    {
        public bool ShowMajorGridLines { get; set; } = true;
        public bool ShowMinorGridLines { get; set; }
        public int MinorTicksPerInterval { get; set; }
        public double ZoomFactor { get; set; } = 1;
        public double ZoomPosition { get; set; }
        public bool EnableAutoIntervalOnZooming { get; set; } = true;
        public ChartLineStyle AxisLineStyle { get; } = new();
        public ChartLineStyle MajorGridLineStyle { get; } = new();
        public ChartLineStyle MinorGridLineStyle { get; } = new();
        public ChartAxisTickStyle MajorTickStyle { get; } = new();
        public ChartAxisTickStyle MinorTickStyle { get; } = new();
        public ChartAxisLabelStyle LabelStyle { get; } = new();
    }

    public class NumericalAxis : ChartAxis
    {
        public double Minimum { get; set; } = double.NaN;
        public double Maximum { get; set; } = double.NaN;
        public double Interval { get; set; } = double.NaN;
    }

    public class ChartSeries
    {
        public object ItemsSource { get; set; }
        public string XBindingPath { get; set; }
        public string YBindingPath { get; set; }
        public Color Color { get; set; }
        public bool ListenPropertyChange { get; set; }
    }

    public class FastLineSeries : ChartSeries
    {
        public double StrokeWidth { get; set; } = 2;
    }

    public class ChartBehavior { }

    public class ChartZoomPanBehavior : ChartBehavior
    {
        public bool EnablePanning { get; set; } = true;
        public bool EnableZooming { get; set; } = true;
        public bool EnableSelectionZooming { get; set; }
        public bool EnableDoubleTap { get; set; } = true;
    }

    public class ChartScrollEventArgs : EventArgs { }

    /// <summary>
    /// Nothing is drawn, and Scroll is never raised here, so zooming and panning never happen and
    /// axis zoom values change only when the app sets them.
    /// </summary>
    public class SfChart : View
    {
        public ChartAxis PrimaryAxis { get; set; }
        public ChartAxis SecondaryAxis { get; set; }
        public ObservableCollection<ChartSeries> Series { get; } = new();
        public ObservableCollection<ChartBehavior> ChartBehaviors { get; } = new();
        public event EventHandler<ChartScrollEventArgs> Scroll;
    }
}
