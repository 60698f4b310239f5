/*
 * Holds an optional 160×90 byte grid and maps 800×450 canvas coordinates onto it, with y flipped.
 * Sample returns 0 when no grid is set or the point falls outside it.
 */
namespace Operator;

internal sealed class FeedCrackFlow
{
    internal const int GridW = 160;
    internal const int GridH = 90;

    private byte[] _grid;

    public bool Active => _grid != null;

    public void Clear() => _grid = null;

    public void SetGrid(byte[] data) =>
        _grid = data != null && data.Length >= GridW * GridH ? data : null;

    public int Sample(float canvasX, float canvasY)
    {
        byte[] g = _grid;
        if (g == null)
            return 0;
        int x = (int)(canvasX / 800f * GridW);
        int y = (int)((1f - canvasY / 450f) * GridH);
        if (x < 0 || x >= GridW || y < 0 || y >= GridH)
            return 0;
        return g[y * GridW + x];
    }
}
