/*
 * Integer rectangle whose Right and Bottom edges are exclusive, so Contains returns false for
 * points on them.
 */
namespace Reel.Core;

public readonly record struct RectI(int X, int Y, int W, int H)
{
    public int Right => X + W;
    public int Bottom => Y + H;
    public bool Empty => W <= 0 || H <= 0;

    public bool Contains(int x, int y) => x >= X && y >= Y && x < Right && y < Bottom;

    public RectI Intersect(RectI o)
    {
        int x1 = Math.Max(X, o.X), y1 = Math.Max(Y, o.Y);
        int x2 = Math.Min(Right, o.Right), y2 = Math.Min(Bottom, o.Bottom);
        // Rectangles that only touch, such as (0,0,10,10) and (10,0,5,5), give the default zero
        // rectangle, which reports Empty.
        return x2 <= x1 || y2 <= y1 ? default : new RectI(x1, y1, x2 - x1, y2 - y1);
    }

    public override string ToString() => $"{W}×{H} at {X},{Y}";
}
