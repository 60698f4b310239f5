/*
 * Plain field holder for one recorded cassette, with every string defaulting to empty rather than
 * null.
 */
namespace Operator.Cassette;

public sealed class CassetteSaveData
{
    public string Id = string.Empty;

    public string FileName = string.Empty;

    public string Timestamp = string.Empty;

    public float Duration;

    public int Value;

    public string Breakdown = string.Empty;
}
