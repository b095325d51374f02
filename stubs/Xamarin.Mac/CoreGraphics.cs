// Stand-in for macOS CoreGraphics (Xamarin.Mac): only the geometry types the Firmware Manager uses.
namespace CoreGraphics
{
    public struct CGPoint
    {
        public double X, Y;
        public CGPoint(double x, double y) { X = x; Y = y; }
    }

    public struct CGSize
    {
        public double Width, Height;
        public CGSize(double width, double height) { Width = width; Height = height; }
    }

    public struct CGRect
    {
        public CGPoint Location;
        public CGSize Size;
        public CGRect(double x, double y, double width, double height) : this(new CGPoint(x, y), new CGSize(width, height)) { }
        public CGRect(CGPoint location, CGSize size) { Location = location; Size = size; }
        public double X => Location.X;
        public double Y => Location.Y;
        public double Width => Size.Width;
        public double Height => Size.Height;
    }
}

namespace ObjCRuntime
{
    // Stand-in for Xamarin.Mac's ObjCRuntime namespace; src/ only imports it.
    public static class Runtime
    {
    }
}
