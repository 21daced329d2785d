/*
 * The zoom factor runs from 1 to 8 in 0.25 increments, moving one increment per call.
 */
namespace EvteVik.Desktop.Services;

public sealed class DigitalZoom
{
    private int _step;
    public double Factor => 1 + _step * 0.25;
    public void Step(int direction) => _step = Math.Clamp(_step + Math.Sign(direction), 0, 28);
    public void Reset() => _step = 0;
}
