// Remplaçant de WPF (PresentationCore, PresentationFramework, WindowsBase, WindowsFormsIntegration)
// pour construire et lancer SelroVel hors de Windows, où WPF n'existe pas. Ce n'est pas un moteur de
// rendu : seuls les types et membres qu'AnimationEnvoi utilise sont là, et ils ne font rien.
// ElementHost est un simple contrôle WinForms, CompositionTarget.Rendering ne se déclenche jamais,
// rien n'est dessiné. Sous Windows, le projet prend le vrai WPF.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace System.Windows
{
    public class UIElement
    {
        public bool SnapsToDevicePixels { get; set; }
        public void InvalidateVisual() { }
        protected virtual void OnRender(Media.DrawingContext drawingContext) { }
    }

    public class FrameworkElement : UIElement
    {
        public double ActualWidth => 0;
        public double ActualHeight => 0;
    }

    public struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public static Vector operator -(Point a, Point b) => new(a.X - b.X, a.Y - b.Y);
    }

    public struct Vector
    {
        public Vector(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Length => Math.Sqrt(X * X + Y * Y);
        public static Vector operator *(double k, Vector v) => new(k * v.X, k * v.Y);
        public static Vector operator +(Vector a, Vector b) => new(a.X + b.X, a.Y + b.Y);
    }

    public struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public enum FlowDirection { LeftToRight, RightToLeft }
    public struct FontStyle { }
    public struct FontWeight { }
    public struct FontStretch { }
    public static class FontStyles { public static FontStyle Normal => new(); }
    public static class FontWeights { public static FontWeight Bold => new(); }
    public static class FontStretches { public static FontStretch Normal => new(); }
}

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A, R, G, B;
        public static Color FromRgb(byte r, byte g, byte b) => FromArgb(255, r, g, b);
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new() { A = a, R = r, G = g, B = b };
    }

    public static class Colors { public static Color White => Color.FromRgb(255, 255, 255); }

    public sealed class RenderingEventArgs : EventArgs
    {
        public TimeSpan RenderingTime { get; set; }
    }

    public static class CompositionTarget
    {
        // Jamais déclenché : rien n'est rendu.
        public static event EventHandler Rendering { add { } remove { } }
    }

    public abstract class Freezable { public void Freeze() { } }
    public abstract class Brush : Freezable { }
    public sealed class SolidColorBrush(Color color) : Brush { }
    public sealed class LinearGradientBrush(Color startColor, Color endColor, double angle) : Brush { }
    public sealed class RadialGradientBrush(Color startColor, Color endColor) : Brush { }

    public enum PenLineCap { Flat, Square, Round, Triangle }
    public enum PenLineJoin { Miter, Bevel, Round }
    public enum SweepDirection { Counterclockwise, Clockwise }

    public sealed class Pen(Brush brush, double thickness) : Freezable
    {
        public PenLineCap StartLineCap { get; set; }
        public PenLineCap EndLineCap { get; set; }
        public PenLineJoin LineJoin { get; set; }
    }

    public abstract class Geometry : Freezable { }
    public sealed class EllipseGeometry(Point center, double radiusX, double radiusY) : Geometry { }

    public sealed class StreamGeometry : Geometry
    {
        public StreamGeometryContext Open() => new();
    }

    public sealed class StreamGeometryContext : IDisposable
    {
        public void BeginFigure(Point startPoint, bool isFilled, bool isClosed) { }
        public void PolyLineTo(IList<Point> points, bool isStroked, bool isSmoothJoin) { }
        public void BezierTo(Point point1, Point point2, Point point3, bool isStroked, bool isSmoothJoin) { }
        public void ArcTo(Point point, Size size, double rotationAngle, bool isLargeArc, SweepDirection sweepDirection, bool isStroked, bool isSmoothJoin) { }
        public void Dispose() { }
    }

    public abstract class Transform { }
    public sealed class TranslateTransform(double offsetX, double offsetY) : Transform { }
    public sealed class RotateTransform(double angle) : Transform { }
    public sealed class ScaleTransform(double scaleX, double scaleY) : Transform { }

    public sealed class FontFamily(string familyName) { }

    public sealed class Typeface
    {
        public Typeface(string typefaceName) { }
        public Typeface(FontFamily fontFamily, FontStyle style, FontWeight weight, FontStretch stretch) { }
    }

    public sealed class FormattedText(string textToFormat, CultureInfo culture, FlowDirection flowDirection, Typeface typeface, double emSize, Brush foreground, double pixelsPerDip)
    {
        public double Width => 0;
        public double Height => 0;
        public void SetForegroundBrush(Brush foregroundBrush) { }
    }

    public sealed class DrawingContext
    {
        public void DrawRectangle(Brush brush, Pen pen, Rect rectangle) { }
        public void DrawRoundedRectangle(Brush brush, Pen pen, Rect rectangle, double radiusX, double radiusY) { }
        public void DrawEllipse(Brush brush, Pen pen, Point center, double radiusX, double radiusY) { }
        public void DrawGeometry(Brush brush, Pen pen, Geometry geometry) { }
        public void DrawLine(Pen pen, Point point0, Point point1) { }
        public void DrawText(FormattedText formattedText, Point origin) { }
        public void PushClip(Geometry clipGeometry) { }
        public void PushTransform(Transform transform) { }
        public void PushOpacity(double opacity) { }
        public void Pop() { }
    }
}

namespace System.Windows.Forms.Integration
{
    /// Un simple contrôle WinForms : l'élément WPF qu'il porte n'est jamais affiché.
    public class ElementHost : Control
    {
        public UIElement Child { get; set; }
    }
}
