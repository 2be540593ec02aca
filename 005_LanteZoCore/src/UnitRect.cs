namespace LanteZo.Core;

/// <summary>
/// A rectangle in the unit square: X, Y, Width and Height are fractions of the
/// total area.
/// </summary>
public readonly record struct UnitRect(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// X 0.25 with Width 0.5 gives Right 0.75.
    /// </summary>
    public double Right => X + Width;
    public double Bottom => Y + Height;
}
