/*
 * Computes a view recentred on drawn geometry with the current aspect ratio, or null when the view
 * should stay as it is.
 */
namespace RenvaTro.Transport;

public readonly record struct ViewRectangle(double Left, double Bottom, double Right, double Top)
{
    public double Width => Right - Left;
    public double Height => Top - Bottom;
    public bool Valid => double.IsFinite(Left) && double.IsFinite(Bottom) &&
        double.IsFinite(Right) && double.IsFinite(Top) && Width >= 0 && Height >= 0;
}

public static class ViewFollowPolicy
{
    public static ViewRectangle? Fit(ViewRectangle current, ViewRectangle drawn, bool finish = false)
    {
        if (!current.Valid || !drawn.Valid || current.Width <= 0 || current.Height <= 0) return null;
        // The drawing counts as tiny below 3% of the view on its larger relative side; for
        // example, 2 wide in a 100-wide view gives 0.02.
        var tiny = Math.Max(drawn.Width / current.Width, drawn.Height / current.Height) < 0.03;
        if (!finish && !tiny &&
            drawn.Left >= current.Left && drawn.Right <= current.Right &&
            drawn.Bottom >= current.Bottom && drawn.Top <= current.Top) return null;
        var ratio = current.Width / current.Height;
        // Pads by 18% with a floor of 10. A 100x50 view and a 300x60 drawing give max(60,150)*1.18
        // = 177 high and 354 wide.
        var height = Math.Max(10, Math.Max(drawn.Height, drawn.Width / ratio) * 1.18);
        // When only following overflow, the view never zooms in.
        if (!finish && !tiny) height = Math.Max(height, current.Height);
        var width = height * ratio;
        var centerX = drawn.Left + drawn.Width / 2;
        var centerY = drawn.Bottom + drawn.Height / 2;
        var view = new ViewRectangle(centerX - width / 2, centerY - height / 2,
            centerX + width / 2, centerY + height / 2);
        return view.Valid ? view : null;
    }
}
