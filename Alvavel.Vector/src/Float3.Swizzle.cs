/*
 * Gives Float3 shader-style swizzle properties that read its components in any order and any
 * count, returned as a Float2, Float3 or Float4, under both X/Y/Z letters and R/G/B colour
 * letters. Every getter builds a new vector from the current X, Y and Z, so changing the result
 * never touches the source. Setters exist only where all letters name distinct components. Each
 * setter writes every slot of the incoming value into the component named at that position and
 * leaves any unnamed component unchanged. R, G and B are the same storage as X, Y and Z, so the
 * two alphabets can be used interchangeably.
 */
using System.Runtime.CompilerServices;

namespace Alvavel.Vector;

public partial struct Float3
{
    #region Swizzle

    /// <summary>
    /// Pairs that repeat a letter, such as XX, YY and ZZ, have only a getter, since one component
    /// cannot take two different values. XX of (4,5,6) is (4,4).
    /// </summary>
    public Float2 XX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X); }
    /// <summary>
    /// Slot order follows the letters: value.X goes to X and value.Y goes to Y, while Z keeps its
    /// old value, so setting XY to (7,8) on (1,2,3) gives (7,8,3). These setters change this
    /// instance, so C# accepts them only on a variable, not on a value returned from a method or
    /// property.
    /// </summary>
    public Float2 XY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; Y = value.Y; } }
    /// <summary>
    /// Here the second slot of the Float2 goes to Z, not Y: setting XZ to (7,8) on (1,2,3) gives
    /// (7,2,8).
    /// </summary>
    public Float2 XZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; Z = value.Y; } }
    /// <summary>
    /// Reversed letters reverse the mapping both ways. YX of (1,2,3) reads (2,1), and setting YX to
    /// (7,8) writes Y=7 and X=8, giving (8,7,3).
    /// </summary>
    public Float2 YX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; X = value.Y; } }
    public Float2 YY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y); }
    /// <summary>
    /// Writes Y and Z and leaves X alone: setting YZ to (7,8) on (1,2,3) gives (1,7,8).
    /// </summary>
    public Float2 YZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; Z = value.Y; } }
    /// <summary>
    /// Z takes the first slot and X the second, so ZX of (1,2,3) reads (3,1), and setting it to
    /// (7,8) gives (8,2,7).
    /// </summary>
    public Float2 ZX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Z = value.X; X = value.Y; } }
    /// <summary>
    /// Setting ZY to (7,8) on (1,2,3) writes Z=7 and Y=8, giving (1,8,7). Reading ZY straight back
    /// returns (7,8), and every setter in this group round-trips through its own getter in the same
    /// way.
    /// </summary>
    public Float2 ZY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Z = value.X; Y = value.Y; } }
    public Float2 ZZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z); }
    /// <summary>
    /// The 27 three-letter forms cover every ordered choice of X, Y and Z, repeats allowed. XXX of
    /// (4,5,6) spreads X into (4,4,4).
    /// </summary>
    public Float3 XXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, X); }
    public Float3 XXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Y); }
    public Float3 XXZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Z); }
    public Float3 XYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, X); }
    public Float3 XYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Y); }
    /// <summary>
    /// XYZ reads and writes the components in their natural order, so its getter copies this vector
    /// and its setter overwrites all three components.
    /// </summary>
    public Float3 XYZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Z); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; Y = value.Y; Z = value.Z; } }
    public Float3 XZX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z, X); }
    /// <summary>
    /// Each permutation setter writes all three components. Setting XZY to (7,8,9) stores X=7, Z=8
    /// and Y=9, so the vector becomes (7,9,8).
    /// </summary>
    public Float3 XZY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; Z = value.Y; Y = value.Z; } }
    public Float3 XZZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z, Z); }
    public Float3 YXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, X); }
    public Float3 YXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Y); }
    /// <summary>
    /// Setting YXZ to (7,8,9) swaps the first two slots on the way in, giving X=8, Y=7, Z=9.
    /// </summary>
    public Float3 YXZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Z); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; X = value.Y; Z = value.Z; } }
    public Float3 YYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, X); }
    public Float3 YYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Y); }
    public Float3 YYZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Z); }
    /// <summary>
    /// YZX is a rotation. Reading (1,2,3) gives (2,3,1), and setting it to (7,8,9) writes Y=7, Z=8,
    /// X=9, so the stored vector is (9,7,8).
    /// </summary>
    public Float3 YZX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; Z = value.Y; X = value.Z; } }
    public Float3 YZY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z, Y); }
    public Float3 YZZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z, Z); }
    public Float3 ZXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X, X); }
    /// <summary>
    /// The inverse rotation of YZX: ZXY of (1,2,3) reads (3,1,2), and setting ZXY to (7,8,9) stores
    /// (8,9,7).
    /// </summary>
    public Float3 ZXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Z = value.X; X = value.Y; Y = value.Z; } }
    public Float3 ZXZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X, Z); }
    /// <summary>
    /// ZYX reverses the order. Reading (1,2,3) gives (3,2,1), and setting it to (7,8,9) stores
    /// (9,8,7).
    /// </summary>
    public Float3 ZYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Z = value.X; Y = value.Y; X = value.Z; } }
    public Float3 ZYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y, Y); }
    public Float3 ZYZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y, Z); }
    public Float3 ZZX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z, X); }
    public Float3 ZZY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z, Y); }
    public Float3 ZZZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z, Z); }
    /// <summary>
    /// The 81 four-letter forms are getters only, because four slots drawn from three components
    /// must repeat a letter. Each packs the components into a new Float4, so XXXX of (4,5,6) is
    /// (4,4,4,4).
    /// </summary>
    public Float4 XXXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, X, X); }
    public Float4 XXXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, X, Y); }
    public Float4 XXXZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, X, Z); }
    public Float4 XXYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Y, X); }
    public Float4 XXYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Y, Y); }
    /// <summary>
    /// XXYZ of (1,2,3) is (1,1,2,3). No four-letter form can be assigned to, so changing components
    /// means writing X, Y and Z or a shorter swizzle.
    /// </summary>
    public Float4 XXYZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Y, Z); }
    public Float4 XXZX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Z, X); }
    public Float4 XXZY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Z, Y); }
    public Float4 XXZZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Z, Z); }
    public Float4 XYXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, X, X); }
    public Float4 XYXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, X, Y); }
    public Float4 XYXZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, X, Z); }
    public Float4 XYYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Y, X); }
    public Float4 XYYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Y, Y); }
    public Float4 XYYZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Y, Z); }
    /// <summary>
    /// XYZX of (1,2,3) gives (1,2,3,1), repeating X in the last slot.
    /// </summary>
    public Float4 XYZX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Z, X); }
    public Float4 XYZY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Z, Y); }
    public Float4 XYZZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Z, Z); }
    public Float4 XZXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z, X, X); }
    public Float4 XZXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z, X, Y); }
    public Float4 XZXZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z, X, Z); }
    public Float4 XZYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z, Y, X); }
    public Float4 XZYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z, Y, Y); }
    public Float4 XZYZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z, Y, Z); }
    public Float4 XZZX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z, Z, X); }
    public Float4 XZZY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z, Z, Y); }
    public Float4 XZZZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z, Z, Z); }
    public Float4 YXXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, X, X); }
    public Float4 YXXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, X, Y); }
    public Float4 YXXZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, X, Z); }
    public Float4 YXYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Y, X); }
    public Float4 YXYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Y, Y); }
    public Float4 YXYZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Y, Z); }
    public Float4 YXZX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Z, X); }
    public Float4 YXZY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Z, Y); }
    public Float4 YXZZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Z, Z); }
    public Float4 YYXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, X, X); }
    public Float4 YYXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, X, Y); }
    public Float4 YYXZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, X, Z); }
    public Float4 YYYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Y, X); }
    public Float4 YYYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Y, Y); }
    public Float4 YYYZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Y, Z); }
    public Float4 YYZX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Z, X); }
    public Float4 YYZY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Z, Y); }
    public Float4 YYZZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Z, Z); }
    public Float4 YZXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z, X, X); }
    public Float4 YZXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z, X, Y); }
    public Float4 YZXZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z, X, Z); }
    public Float4 YZYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z, Y, X); }
    public Float4 YZYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z, Y, Y); }
    public Float4 YZYZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z, Y, Z); }
    public Float4 YZZX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z, Z, X); }
    public Float4 YZZY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z, Z, Y); }
    public Float4 YZZZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z, Z, Z); }
    public Float4 ZXXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X, X, X); }
    public Float4 ZXXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X, X, Y); }
    public Float4 ZXXZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X, X, Z); }
    public Float4 ZXYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X, Y, X); }
    public Float4 ZXYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X, Y, Y); }
    public Float4 ZXYZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X, Y, Z); }
    public Float4 ZXZX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X, Z, X); }
    public Float4 ZXZY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X, Z, Y); }
    public Float4 ZXZZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X, Z, Z); }
    public Float4 ZYXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y, X, X); }
    public Float4 ZYXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y, X, Y); }
    public Float4 ZYXZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y, X, Z); }
    public Float4 ZYYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y, Y, X); }
    public Float4 ZYYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y, Y, Y); }
    public Float4 ZYYZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y, Y, Z); }
    public Float4 ZYZX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y, Z, X); }
    public Float4 ZYZY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y, Z, Y); }
    public Float4 ZYZZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y, Z, Z); }
    public Float4 ZZXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z, X, X); }
    public Float4 ZZXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z, X, Y); }
    public Float4 ZZXZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z, X, Z); }
    public Float4 ZZYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z, Y, X); }
    public Float4 ZZYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z, Y, Y); }
    public Float4 ZZYZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z, Y, Z); }
    public Float4 ZZZX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z, Z, X); }
    public Float4 ZZZY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z, Z, Y); }
    public Float4 ZZZZ { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z, Z, Z); }

    /// <summary>
    /// R, G and B read and write the same storage as X, Y and Z, so setting R to 5 on (1,2,3) makes
    /// X equal 5. Every colour swizzle below maps R to X, G to Y and B to Z.
    /// </summary>
    public float R { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => X; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => X = value; }
    public float G { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => Y; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => Y = value; }
    public float B { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => Z; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => Z = value; }
    /// <summary>
    /// The colour-letter swizzles match the X/Y/Z set one for one, with the same getters and setter
    /// rules, so RR of (4,5,6) is (4,4), just like XX.
    /// </summary>
    public Float2 RR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X); }
    /// <summary>
    /// Behaves like the XY setter: setting RG to (7,8) on (1,2,3) gives (7,8,3) and leaves B, which
    /// is Z, unchanged.
    /// </summary>
    public Float2 RG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; Y = value.Y; } }
    public Float2 RB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; Z = value.Y; } }
    public Float2 GR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; X = value.Y; } }
    public Float2 GG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y); }
    public Float2 GB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; Z = value.Y; } }
    /// <summary>
    /// BR reads Z then X. Setting it to (7,8) on (1,2,3) writes Z=7 and X=8, giving (8,2,7), the
    /// same as ZX.
    /// </summary>
    public Float2 BR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Z = value.X; X = value.Y; } }
    public Float2 BG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Z = value.X; Y = value.Y; } }
    public Float2 BB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z); }
    public Float3 RRR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, X); }
    public Float3 RRG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Y); }
    public Float3 RRB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Z); }
    public Float3 RGR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, X); }
    public Float3 RGG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Y); }
    /// <summary>
    /// RGB is the colour spelling of XYZ: reading it copies the vector, and writing it replaces all
    /// three components.
    /// </summary>
    public Float3 RGB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Z); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; Y = value.Y; Z = value.Z; } }
    public Float3 RBR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z, X); }
    /// <summary>
    /// Setting RBG to (7,8,9) stores R=7, B=8 and G=9, giving (7,9,8), the same effect as XZY.
    /// </summary>
    public Float3 RBG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; Z = value.Y; Y = value.Z; } }
    public Float3 RBB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z, Z); }
    public Float3 GRR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, X); }
    public Float3 GRG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Y); }
    public Float3 GRB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Z); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; X = value.Y; Z = value.Z; } }
    public Float3 GGR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, X); }
    public Float3 GGG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Y); }
    public Float3 GGB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Z); }
    public Float3 GBR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; Z = value.Y; X = value.Z; } }
    public Float3 GBG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z, Y); }
    public Float3 GBB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z, Z); }
    public Float3 BRR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X, X); }
    public Float3 BRG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Z = value.X; X = value.Y; Y = value.Z; } }
    public Float3 BRB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X, Z); }
    /// <summary>
    /// BGR swaps the first and third components both when read and when written. (1,2,3) reads as
    /// (3,2,1), and setting it to (7,8,9) stores (9,8,7).
    /// </summary>
    public Float3 BGR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Z = value.X; Y = value.Y; X = value.Z; } }
    public Float3 BGG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y, Y); }
    public Float3 BGB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y, Z); }
    public Float3 BBR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z, X); }
    public Float3 BBG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z, Y); }
    public Float3 BBB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z, Z); }
    /// <summary>
    /// Like the four-letter X/Y/Z forms, these 81 properties are read-only and return a new Float4.
    /// RRRR of (4,5,6) is (4,4,4,4).
    /// </summary>
    public Float4 RRRR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, X, X); }
    public Float4 RRRG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, X, Y); }
    public Float4 RRRB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, X, Z); }
    public Float4 RRGR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Y, X); }
    public Float4 RRGG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Y, Y); }
    public Float4 RRGB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Y, Z); }
    public Float4 RRBR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Z, X); }
    public Float4 RRBG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Z, Y); }
    public Float4 RRBB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Z, Z); }
    public Float4 RGRR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, X, X); }
    public Float4 RGRG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, X, Y); }
    public Float4 RGRB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, X, Z); }
    public Float4 RGGR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Y, X); }
    public Float4 RGGG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Y, Y); }
    public Float4 RGGB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Y, Z); }
    /// <summary>
    /// RGBR of (1,2,3) is (1,2,3,1). No form supplies a fourth channel of its own, so the last slot
    /// always repeats R, G or B.
    /// </summary>
    public Float4 RGBR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Z, X); }
    public Float4 RGBG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Z, Y); }
    public Float4 RGBB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Z, Z); }
    public Float4 RBRR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z, X, X); }
    public Float4 RBRG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z, X, Y); }
    public Float4 RBRB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z, X, Z); }
    public Float4 RBGR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z, Y, X); }
    public Float4 RBGG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z, Y, Y); }
    public Float4 RBGB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z, Y, Z); }
    public Float4 RBBR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z, Z, X); }
    public Float4 RBBG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z, Z, Y); }
    public Float4 RBBB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Z, Z, Z); }
    public Float4 GRRR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, X, X); }
    public Float4 GRRG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, X, Y); }
    public Float4 GRRB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, X, Z); }
    public Float4 GRGR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Y, X); }
    public Float4 GRGG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Y, Y); }
    public Float4 GRGB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Y, Z); }
    public Float4 GRBR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Z, X); }
    public Float4 GRBG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Z, Y); }
    public Float4 GRBB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Z, Z); }
    public Float4 GGRR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, X, X); }
    public Float4 GGRG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, X, Y); }
    public Float4 GGRB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, X, Z); }
    public Float4 GGGR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Y, X); }
    public Float4 GGGG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Y, Y); }
    public Float4 GGGB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Y, Z); }
    public Float4 GGBR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Z, X); }
    public Float4 GGBG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Z, Y); }
    public Float4 GGBB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Z, Z); }
    public Float4 GBRR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z, X, X); }
    public Float4 GBRG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z, X, Y); }
    public Float4 GBRB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z, X, Z); }
    public Float4 GBGR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z, Y, X); }
    public Float4 GBGG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z, Y, Y); }
    public Float4 GBGB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z, Y, Z); }
    public Float4 GBBR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z, Z, X); }
    public Float4 GBBG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z, Z, Y); }
    public Float4 GBBB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Z, Z, Z); }
    public Float4 BRRR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X, X, X); }
    public Float4 BRRG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X, X, Y); }
    public Float4 BRRB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X, X, Z); }
    public Float4 BRGR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X, Y, X); }
    public Float4 BRGG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X, Y, Y); }
    public Float4 BRGB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X, Y, Z); }
    public Float4 BRBR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X, Z, X); }
    public Float4 BRBG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X, Z, Y); }
    public Float4 BRBB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, X, Z, Z); }
    public Float4 BGRR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y, X, X); }
    public Float4 BGRG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y, X, Y); }
    public Float4 BGRB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y, X, Z); }
    public Float4 BGGR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y, Y, X); }
    public Float4 BGGG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y, Y, Y); }
    public Float4 BGGB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y, Y, Z); }
    public Float4 BGBR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y, Z, X); }
    public Float4 BGBG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y, Z, Y); }
    public Float4 BGBB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Y, Z, Z); }
    public Float4 BBRR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z, X, X); }
    public Float4 BBRG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z, X, Y); }
    public Float4 BBRB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z, X, Z); }
    public Float4 BBGR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z, Y, X); }
    public Float4 BBGG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z, Y, Y); }
    public Float4 BBGB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z, Y, Z); }
    public Float4 BBBR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z, Z, X); }
    public Float4 BBBG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z, Z, Y); }
    public Float4 BBBB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Z, Z, Z, Z); }
    #endregion
}
