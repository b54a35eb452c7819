namespace ZalleTor.Pdfium;

/// <summary>
/// The visible region of a page in PDF points, and the rotation applied to
/// show it. Display space is the page as a viewer would show it: origin at
/// the top left of what is on screen, y growing downwards, <see cref="Width"/>
/// and <see cref="Height"/> are the sizes on screen. <see cref="X0"/> /
/// <see cref="Y0"/> is the lower-left corner of the region in page space.
/// </summary>
public readonly record struct PageGeometry(
    double X0, double Y0, double X1, double Y1, int Rotation)
{
    /// <summary>
    /// Geometry always sets X1 above X0 by at least one point, so these sizes stay positive.
    /// </summary>
    public double BoxWidth => X1 - X0;
    public double BoxHeight => Y1 - Y0;

    /// <summary>
    /// A quarter turn swaps the sides, so a 612 x 792 box shown at 90 or 270 is 792 wide and 612
    /// tall on screen.
    /// </summary>
    public double Width => Rotation % 180 == 0 ? BoxWidth : BoxHeight;
    public double Height => Rotation % 180 == 0 ? BoxHeight : BoxWidth;

    /// <summary>
    /// Page point to display point.
    /// </summary>
    public (double X, double Y) ToDisplay(double x, double y) => Rotation switch
    {
        90 => (y - Y0, x - X0),
        180 => (X1 - x, y - Y0),
        270 => (Y1 - y, X1 - x),
        _ => (x - X0, Y1 - y),
    };

    /// <summary>
    /// Display point back to page point.
    /// </summary>
    public (double X, double Y) ToPage(double u, double v) => Rotation switch
    {
        90 => (X0 + v, Y0 + u),
        180 => (X1 - u, Y0 + v),
        270 => (X1 - v, Y1 - u),
        _ => (X0 + u, Y1 - v),
    };

    /// <summary>
    /// A page rectangle to display space.
    /// </summary>
    public (double X, double Y, double Width, double Height) RectToDisplay(
        double l, double b, double r, double t)
    {
        (double x, double y) = ToDisplay(l, b);
        (double x2, double y2) = ToDisplay(r, t);
        // Rotation can flip either corner past the other, so the rectangle is rebuilt from the
        // minimum corner and absolute sizes.
        return (Math.Min(x, x2), Math.Min(y, y2),
            Math.Abs(x2 - x), Math.Abs(y2 - y));
    }

    /// <summary>
    /// Display rectangle to a normalised page rectangle.
    /// </summary>
    public (double Left, double Bottom, double Right, double Top) RectToPage(
        double x, double y, double w, double h)
    {
        (double ax, double ay) = ToPage(x, y);
        (double bx, double by) = ToPage(x + w, y + h);
        // The two display corners can land in any order after rotation, so min and max give left,
        // bottom, right, top.
        return (Math.Min(ax, bx), Math.Min(ay, by),
            Math.Max(ax, bx), Math.Max(ay, by));
    }
}
