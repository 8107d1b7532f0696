/*
 * Immutable pair of an integer contents kind and a float value, compared field by field; Value
 * uses float.Equals, so two NaN values count as equal.
 */
namespace LanriZo.Net;

/// <summary>
/// 饱腹度值：内容类型 <see cref="Contents"/> 加数值 <see cref="Value"/>。
/// </summary>
public readonly struct PlayerSatiation : System.IEquatable<PlayerSatiation>
{
    public PlayerSatiation(int contents, float value)
    {
        Contents = contents;
        Value = value;
    }

    public int Contents { get; }
    public float Value { get; }

    public bool Equals(PlayerSatiation other)
    {
        return Contents == other.Contents && Value.Equals(other.Value);
    }

    public override bool Equals(object obj)
    {
        return obj is PlayerSatiation o && Equals(o);
    }

    public override int GetHashCode()
    {
        // Contents is multiplied by 397 before the XOR, since * binds tighter than ^, and
        // unchecked lets the product wrap.
        return unchecked(Contents * 397 ^ Value.GetHashCode());
    }

    public override string ToString()
    {
        return $"{Contents}={Value:0.###}";
    }
}
