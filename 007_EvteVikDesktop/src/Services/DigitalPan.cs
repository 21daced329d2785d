/*
 * Holds a digital pan offset and clamps each move so that X and Y stay within plus or minus the
 * given limits.
 */
namespace EvteVik.Desktop.Services;
public sealed class DigitalPan
{
    public double X { get; private set; }
    public double Y { get; private set; }
    public void Move(double dx, double dy, double limitX, double limitY)
    {
        X = Math.Clamp(X + dx, -limitX, limitX);
        Y = Math.Clamp(Y + dy, -limitY, limitY);
    }
    public void Reset() { X = 0; Y = 0; }
}
