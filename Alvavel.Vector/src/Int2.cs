using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Alvavel.Vector {
    /// <summary>
    /// A vector of 2 ints
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct Int2 : IEquatable<Int2>, IFormattable {
        /// <summary>
        /// The uncasted X component.
        /// </summary>
        public int X;
        /// <summary>
        /// The uncasted Y component.
        /// </summary>
        public int Y;

        /// <summary>
        /// A static <see cref="Int2"/> with all of its components set to zero.
        /// </summary>
        public static Int2 Zero { get { return new Int2(0, 0); } }

        /// <summary>
        /// A static <see cref="Int2"/> with all of its components set to one.
        /// </summary>
        public static Int2 One { get { return new Int2(1, 1); } }

        /// <summary>
        /// A static <see cref="Int2"/> with the X component set to one and the Y component set to zero.
        /// </summary>
        public static Int2 UnitX { get { return new Int2(1, 0); } }

        /// <summary>
        /// A static <see cref="Int2"/> with the X component set to zero and the Y component set to one.
        /// </summary>
        public static Int2 UnitY { get { return new Int2(0, 1); } }

        /// <summary>
        /// Gets or sets the component at the specified index.
        /// </summary>
        /// <value>The value of the X or Y component, depending on the index.</value>
        /// <param name="index">The index of the component to access. Use 0 for the X component and 1 for the Y component.</param>
        /// <returns>The value of the component at the specified index.</returns>
        /// <exception cref="System.IndexOutOfRangeException">Thrown when the <paramref name="index"/> is out of the range [0, 1].</exception>
        public int this[int index] {
            get {
                switch (index) {
                    case 0: return this.X;
                    case 1: return this.Y;
                    default:
                        // Only 0 and 1 are valid. Any other index, including a negative one,
                        // throws instead of wrapping or clamping.
                        throw new IndexOutOfRangeException(string.Format("Index must be between 0 and 1, but was {0}", index));
                }
            }
            set {
                switch (index) {
                    case 0:
                        this.X = value;
                        return;
                    case 1:
                        this.Y = value;
                        return;
                    default:
                        // The same range rule as the getter applies. A write changes this instance
                        // only, and copies of the struct keep their old values.
                        throw new IndexOutOfRangeException(string.Format("Index must be between 0 and 1, but was {0}", index));
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Int2"/> struct, setting all components to the same value.
        /// </summary>
        /// <param name="scalar">The value to assign to all components.</param>
        public Int2(int scalar) : this(scalar, scalar) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="Int2"/> struct.
        /// </summary>
        /// <param name="x">The value to assign to the X component.</param>
        /// <param name="y">The value to assign to the Y component.</param>
        public Int2(int x, int y) {
            this.X = x;
            this.Y = y;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Int2"/> struct from an existing vector.
        /// </summary>
        /// <param name="v">The values to assign to the X and Y components.</param>
        public Int2(Int2 v) : this(v.X, v.Y) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="Int2"/> struct from an array.
        /// </summary>
        /// <param name="array">Array of 2 elements, the first is assigned to the X component and the second to the Y component.</param>
        /// <exception cref="System.ArgumentNullException">Thrown when a null parameter is passed.</exception>
        /// <exception cref="System.ArgumentException">Thrown when the array has less than 2 elements.</exception>
        public Int2(int[] array) {
            // The null check runs before Length is read, so a null argument is reported as an
            // ArgumentNullException naming the parameter.
            if (array == null) { throw new ArgumentNullException("array"); }
            // Elements past the second are ignored. The values are copied out, and the array is
            // not kept.
            if (array.Length < 2) { throw new ArgumentException("Array must contain at least 2 elements.", "array"); }
            this.X = array[0];
            this.Y = array[1];
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Int2"/> struct from a float vector, truncating to integer values.
        /// </summary>
        /// <param name="v">The float vector whose components are truncated and assigned to the X and Y components.</param>
        public Int2(Float2 v) : this((int)v.X, (int)v.Y) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="Int2"/> struct from a double vector, truncating to integer values.
        /// </summary>
        /// <param name="v">The double vector whose components are truncated and assigned to the X and Y components.</param>
        public Int2(Double2 v) : this((int)v.X, (int)v.Y) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="Int2"/> struct from an enumerable collection.
        /// </summary>
        /// <param name="values">A collection containing at least 2 integer values.</param>
        /// <exception cref="ArgumentNullException">Thrown when a null collection is passed.</exception>
        /// <exception cref="ArgumentException">Thrown when the collection has less than 2 values.</exception>
        public Int2(IEnumerable<int> values) {
            // ToArray reads the whole sequence before the length check. A null argument therefore
            // throws ArgumentNullException from LINQ, an endless sequence never returns, and a
            // long one is copied in full even though only the first two values are kept.
            var array = values.ToArray();
            if (array.Length < 2) { throw new ArgumentException("Collection must contain at least 2 elements.", "values"); }
            this.X = array[0];
            this.Y = array[1];
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Int2"/> struct from a <see cref="ReadOnlySpan{Int32}"/>.
        /// </summary>
        /// <param name="span">A span containing at least 2 elements.</param>
        /// <exception cref="ArgumentException">Thrown when the span has less than 2 elements.</exception>
        public Int2(ReadOnlySpan<int> span) {
            // An empty or one-element span throws. Extra elements are ignored, and the values are
            // copied out.
            if (span.Length < 2) { throw new ArgumentException("Span must contain at least 2 elements.", "span"); }
            this.X = span[0];
            this.Y = span[1];
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Int2"/> struct from a <see cref="Span{Int32}"/>.
        /// </summary>
        /// <param name="span">A span containing at least 2 elements.</param>
        /// <exception cref="ArgumentException">Thrown when the span has less than 2 elements.</exception>
        public Int2(Span<int> span) {
            // The checks and copying are the same as in the read-only span constructor.
            if (span.Length < 2) { throw new ArgumentException("Span must contain at least 2 elements.", "span"); }
            this.X = span[0];
            this.Y = span[1];
        }

        /// <summary>
        /// Returns the dot product of two vectors
        /// </summary>
        /// <param name="x">First vector.</param>
        /// <param name="y">Second vector.</param>
        /// <returns>The dot product.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int Dot(Int2 x, Int2 y) {
            // The products and the sum use plain int arithmetic, so unless the code is compiled
            // with overflow checking they wrap instead of throwing. For example, (2, 3) dotted
            // with (4, -1) is 8 - 3 = 5, but (65536, 0) dotted with itself is 2^32, which wraps to
            // 0.
            return x.X * y.X + x.Y * y.Y;
        }

        /// <summary>
        /// Returns a vector whose elements are the negation of each of the specified vector's elements.
        /// </summary>
        /// <param name="v">Source vector.</param>
        /// <returns>The negated vector.</returns>
        public static Int2 operator -(Int2 v) {
            // In unchecked arithmetic, negating int.MinValue gives int.MinValue again, because its
            // positive counterpart is outside the int range.
            return new Int2(-v.X, -v.Y);
        }

        /// <summary>
        /// Adds two vectors together.
        /// </summary>
        /// <param name="a">Source vector.</param>
        /// <param name="b">Source vector.</param>
        /// <returns>Summed vector.</returns>
        public static Int2 operator +(Int2 a, Int2 b) {
            // Sums wrap on overflow in an unchecked context, so (int.MaxValue, 0) + (1, 0) gives
            // (int.MinValue, 0).
            return new Int2(a.X + b.X, a.Y + b.Y);
        }

        /// <summary>
        /// Subtracts the second vector from the first.
        /// </summary>
        /// <param name="a">Source vector.</param>
        /// <param name="b">Source vector.</param>
        /// <returns>Difference vector.</returns>
        public static Int2 operator -(Int2 a, Int2 b) {
            return new Int2(a.X - b.X, a.Y - b.Y);
        }

        /// <summary>
        /// Multiplies two vectors together.
        /// </summary>
        /// <param name="a">Source vector.</param>
        /// <param name="b">Source vector.</param>
        /// <returns>Product vector.</returns>
        public static Int2 operator *(Int2 a, Int2 b) {
            // This multiplies component by component; it is not a dot or cross product. For
            // example, (2, 3) * (4, 5) gives (8, 15). Products wrap on overflow in an unchecked
            // context.
            return new Int2(a.X * b.X, a.Y * b.Y);
        }

        /// <summary>
        /// Divides the first vector by the second.
        /// </summary>
        /// <param name="a">Source vector.</param>
        /// <param name="b">Source vector.</param>
        /// <returns>Quotient vector.</returns>
        public static Int2 operator /(Int2 a, Int2 b) {
            // Integer division truncates toward zero, so (7, -7) / (2, 2) gives (3, -3). A zero in
            // either component of b throws DivideByZeroException, and int.MinValue divided by -1
            // throws OverflowException.
            return new Int2(a.X / b.X, a.Y / b.Y);
        }

        /// <summary>
        /// Reminders the first vector by the second.
        /// </summary>
        /// <param name="a">Source vector.</param>
        /// <param name="b">Source vector.</param>
        /// <returns>Remainder vector.</returns>
        public static Int2 operator %(Int2 a, Int2 b) {
            // The remainder takes the sign of the dividend. For example, (7, -7) % (3, 3) gives
            // (1, -1), and (7, 7) % (-3, -3) gives (1, 1). A zero in either component of b throws
            // DivideByZeroException.
            return new Int2(a.X % b.X, a.Y % b.Y);
        }

        /// <summary>
        /// Computes the bitwise AND of two vectors, component by component.
        /// </summary>
        /// <param name="a">Source vector.</param>
        /// <param name="b">Source vector.</param>
        /// <returns>The resulting vector.</returns>
        public static Int2 operator &(Int2 a, Int2 b) {
            // This works on the two's-complement bits, so negative values take part. For example,
            // (-1, 6) & (5, 3) gives (5, 2).
            return new Int2(a.X & b.X, a.Y & b.Y);
        }

        /// <summary>
        /// Computes the bitwise OR of two vectors, component by component.
        /// </summary>
        /// <param name="a">Source vector.</param>
        /// <param name="b">Source vector.</param>
        /// <returns>The resulting vector.</returns>
        public static Int2 operator |(Int2 a, Int2 b) {
            return new Int2(a.X | b.X, a.Y | b.Y);
        }

        /// <summary>
        /// Computes the bitwise exclusive OR of two vectors, component by component.
        /// </summary>
        /// <param name="a">Source vector.</param>
        /// <param name="b">Source vector.</param>
        /// <returns>The resulting vector.</returns>
        public static Int2 operator ^(Int2 a, Int2 b) {
            return new Int2(a.X ^ b.X, a.Y ^ b.Y);
        }

        /// <summary>
        /// Computes the bitwise complement of each component of a vector.
        /// </summary>
        /// <param name="v">The source vector.</param>
        /// <returns>The resulting vector.</returns>
        public static Int2 operator ~(Int2 v) {
            // The complement of each component equals -x - 1, so (0, 5) gives (-1, -6).
            return new Int2(~v.X, ~v.Y);
        }

        /// <summary>
        /// Shifts each component of a vector left by the given number of bits.
        /// </summary>
        /// <param name="a">The source vector.</param>
        /// <param name="b">The number of bits to shift.</param>
        /// <returns>The shifted vector.</returns>
        public static Int2 operator <<(Int2 a, int b) {
            // C# masks an int shift count to its low five bits. Shifting by 32 therefore leaves
            // each component unchanged, shifting by 33 is the same as shifting by 1, and a count
            // of -1 becomes 31. Bits pushed past the top are lost, so (1, 1) << 31 gives
            // (int.MinValue, int.MinValue).
            return new Int2(a.X << b, a.Y << b);
        }

        /// <summary>
        /// Shifts each component of a vector right by the given number of bits.
        /// </summary>
        /// <param name="a">The source vector.</param>
        /// <param name="b">The number of bits to shift.</param>
        /// <returns>The shifted vector.</returns>
        public static Int2 operator >>(Int2 a, int b) {
            // The shift is arithmetic on signed ints, so the sign bit is copied in. For example,
            // (-8, 8) >> 1 gives (-4, 4), and -1 stays -1 for any count. The count is masked to
            // five bits, as with the left shift.
            return new Int2(a.X >> b, a.Y >> b);
        }

        /// <summary>
        /// Adds a scalar to a vector.
        /// </summary>
        /// <param name="v">The original vector.</param>
        /// <param name="scalar">The scalar to add.</param>
        /// <returns>Resulting vector.</returns>
        public static Int2 operator +(Int2 v, int scalar) {
            // The scalar is added to both components, so (1, 2) + 3 gives (4, 5).
            return new Int2(v.X + scalar, v.Y + scalar);
        }

        /// <summary>
        /// Subtracts a scalar from vector.
        /// </summary>
        /// <param name="v">The original vector.</param>
        /// <param name="scalar">The scalar to subtract.</param>
        /// <returns>The resulting vector.</returns>
        public static Int2 operator -(Int2 v, int scalar) {
            return new Int2(v.X - scalar, v.Y - scalar);
        }

        /// <summary>
        /// Multiplies a vector by a given scalar.
        /// </summary>
        /// <param name="v">The source vector.</param>
        /// <param name="scalar">The scalar value.</param>
        /// <returns>The scaled vector.</returns>
        public static Int2 operator *(Int2 v, int scalar) {
            // Each product wraps on overflow in an unchecked context, the same as multiplying two
            // vectors.
            return new Int2(v.X * scalar, v.Y * scalar);
        }

        /// <summary>
        /// Divides a vector by a scalar.
        /// </summary>
        /// <param name="v">The source vector.</param>
        /// <param name="scalar">The scalar value.</param>
        /// <returns>The scaled vector.</returns>
        public static Int2 operator /(Int2 v, int scalar) {
            // A zero scalar throws DivideByZeroException. Otherwise each component truncates
            // toward zero, so (9, -9) / 4 gives (2, -2).
            return new Int2(v.X / scalar, v.Y / scalar);
        }

        /// <summary>
        /// Reminders a vector by a scalar.
        /// </summary>
        /// <param name="v">The source vector.</param>
        /// <param name="scalar">The scalar value.</param>
        /// <returns>The scaled vector.</returns>
        public static Int2 operator %(Int2 v, int scalar) {
            // The sign of each result follows its component, so (9, -9) % 4 gives (1, -1). A zero
            // scalar throws DivideByZeroException.
            return new Int2(v.X % scalar, v.Y % scalar);
        }

        /// <summary>
        /// Adds a scalar to a vector.
        /// </summary>
        /// <param name="scalar">The scalar to add.</param>
        /// <param name="v">The original vector.</param>
        /// <returns>Resulting vector.</returns>
        public static Int2 operator +(int scalar, Int2 v) {
            return new Int2(scalar + v.X, scalar + v.Y);
        }

        /// <summary>
        /// Subtracts a vector from a scalar
        /// </summary>
        /// <param name="scalar">The scalar to subtract.</param>
        /// <param name="v">The original vector.</param>
        /// <returns>The resulting vector.</returns>
        public static Int2 operator -(int scalar, Int2 v) {
            // Operand order matters here. This is the scalar minus each component, so 10 - (3, 4)
            // gives (7, 6), whereas (3, 4) - 10 gives (-7, -6).
            return new Int2(scalar - v.X, scalar - v.Y);
        }

        /// <summary>
        /// Multiplies a vector by a given scalar.
        /// </summary>
        /// <param name="scalar">The scalar value.</param>
        /// <param name="v">The source vector.</param>
        /// <returns>The scaled vector.</returns>
        public static Int2 operator *(int scalar, Int2 v) {
            return new Int2(scalar * v.X, scalar * v.Y);
        }

        /// <summary>
        /// Divides a scalar by a vector.
        /// </summary>
        /// <param name="scalar">The scalar value.</param>
        /// <param name="v">The source vector.</param>
        /// <returns>The scaled vector.</returns>
        public static Int2 operator /(int scalar, Int2 v) {
            // The scalar is divided by each component, so 12 / (5, -5) gives (2, -2). This throws
            // DivideByZeroException if either component is zero.
            return new Int2(scalar / v.X, scalar / v.Y);
        }

        /// <summary>
        /// Reminders a scalar by a vector.
        /// </summary>
        /// <param name="scalar">The scalar value.</param>
        /// <param name="v">The source vector.</param>
        /// <returns>The scaled vector.</returns>
        public static Int2 operator %(int scalar, Int2 v) {
            // The sign of each result follows the scalar, so 7 % (3, -3) gives (1, 1). A zero
            // component throws DivideByZeroException.
            return new Int2(scalar % v.X, scalar % v.Y);
        }

        /// <summary>
        /// Explicit cast of <see cref="Float2"/> to <see cref="Int2"/>, truncates floats
        /// </summary>
        /// <param name="v">The float vector to cast.</param>
        /// <returns>The integer vector.</returns>
        public static explicit operator Int2(Float2 v) {
            // This goes through the Float2 constructor, whose cast drops the fraction toward zero
            // rather than flooring. For example, (2.7, -2.7) becomes (2, -2).
            return new Int2(v);
        }

        /// <summary>
        /// Explicit cast of <see cref="Double2"/> to <see cref="Int2"/>, truncates floats
        /// </summary>
        /// <param name="v">The double vector to cast.</param>
        /// <returns>The integer vector.</returns>
        public static explicit operator Int2(Double2 v) {
            // This truncates toward zero, the same as the Float2 cast, so (-0.5, 1.99) becomes (0,
            // 1).
            return new Int2(v);
        }

        /// <summary>
        /// Returns a boolean indicating whether the specified vectors are equal.
        /// </summary>
        /// <param name="left">First source vector.</param>
        /// <param name="right">Second source vector.</param>
        /// <returns>True if the specified vectors are equal; False otherwise.</returns>
        public static bool operator ==(Int2 left, Int2 right) {
            // This defers to Equals, so the operator and Equals cannot disagree.
            return left.Equals(right);
        }

        /// <summary>
        /// Returns a boolean indicating whether the specified vectors are different.
        /// </summary>
        /// <param name="left">First source vector.</param>
        /// <param name="right">Second source vector.</param>
        /// <returns>True if the specified vectors are different; False otherwise.</returns>
        public static bool operator !=(Int2 left, Int2 right) {
            // This is the exact negation of Equals, so a pair is never both equal and different.
            return !left.Equals(right);
        }

        /// <summary>
        /// Returns a boolean indicating whether the specified object is an <see cref="Int2"/> and is equal to this vector.
        /// </summary>
        /// <param name="obj">The object to compare with the current vector.</param>
        /// <returns><c>true</c> if the specified object is an <see cref="Int2"/> and is equal to this vector; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj) {
            // Only a boxed Int2 can match. A null, or another vector type such as Float2 holding
            // the same values, returns false.
            return obj is Int2 other && Equals(other);
        }

        /// <summary>
        /// Returns a boolean indicating whether the specified <see cref="Int2"/> is equal to this vector.
        /// </summary>
        /// <param name="other">The vector to compare with the current vector.</param>
        /// <returns><c>true</c> if the specified <see cref="Int2"/> is equal to this vector; otherwise, <c>false</c>.</returns>
        public bool Equals(Int2 other) {
            // Both components are compared exactly. This is the one definition of equality, and
            // ==, != and GetHashCode must stay consistent with it.
            return
                this.X == other.X &&
                this.Y == other.Y;
        }

        /// <summary>
        /// Returns the hash code for this vector.
        /// </summary>
        /// <returns>The hash code of this vector.</returns>
        public override int GetHashCode() {
            // The shift binds tighter than the XOR, so this is X ^ (Y << 2), and an int hashes to
            // its own value. For example, (1, 0) hashes to 1 and (0, 1) hashes to 4. Different
            // vectors can share a hash: (4, 0) and (0, 1) both give 4, and the top two bits of Y
            // are shifted out. Equals settles such cases. Any change here must still give equal
            // vectors equal hashes, because dictionaries and hash sets depend on that.
            return X.GetHashCode() ^ Y.GetHashCode() << 2;
        }

        /// <summary>
        /// Returns an array containing the X and Y components of this <see cref="Int2"/>.
        /// </summary>
        /// <returns>An array containing the X and Y components of this <see cref="Int2"/>.</returns>
        public int[] ToArray() => new int[] { X, Y };

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this <see cref="Int2"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents this <see cref="Int2"/>.</returns>
        public override string ToString() {
            // The current culture is used, so the same vector can print differently on machines
            // with other regional settings. "G" on an int gives plain decimal digits.
            return ToString("G", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this <see cref="Int2"/>, using the specified format to format the X and Y components.
        /// </summary>
        /// <param name="format">The format string to use for formatting the X and Y components.</param>
        /// <returns>A <see cref="System.String"/> that represents this <see cref="Int2"/>, formatted using the specified format.</returns>
        public string ToString(string format) {
            // A null format is passed through and behaves like "G".
            return ToString(format, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this <see cref="Int2"/>, using the specified format and format provider to format the X and Y components.
        /// </summary>
        /// <param name="format">The format string to use for formatting the X and Y components.</param>
        /// <param name="formatProvider">The format provider to use for formatting the X and Y components.</param>
        /// <returns>A <see cref="System.String"/> that represents this <see cref="Int2"/>, formatted using the specified format and format provider.</returns>
        public string ToString(string format, IFormatProvider formatProvider) {
            StringBuilder sb = new StringBuilder();
            // A CultureInfo provider supplies its own list separator, so the text between the
            // components depends on culture. Any other provider, such as a NumberFormatInfo, and a
            // null provider both fall back to a comma followed by a space. Text that is stored or
            // compared should be produced with one fixed provider.
            string separator = formatProvider is CultureInfo culture ? culture.TextInfo.ListSeparator : ", ";
            sb.Append('(');
            // Both components use the same format. A null or empty format acts as "G" for int, and
            // an unknown format throws FormatException from int.ToString. For example, (3, -4)
            // with format "D3" and NumberFormatInfo.InvariantInfo gives "(003, -004)".
            sb.Append(this.X.ToString(format, formatProvider));
            sb.Append(separator);
            sb.Append(this.Y.ToString(format, formatProvider));
            sb.Append(')');
            return sb.ToString();
        }

        #region Swizzle

        /// <summary> Gets an Int2 with the components of the current Int2 </summary>
        public Int2 XX {
            // There is no setter because both result components come from X, so a write would have
            // two values for one field.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int2(this.X, this.X);
        }

        /// <summary> Gets or sets an Int2 with the components of the current Int2 </summary>
        public Int2 XY {
            // The setter copies both components in order, which is the same as assigning the whole
            // vector.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int2(this.X, this.Y);
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { this.X = value.X; this.Y = value.Y; }
        }

        /// <summary> Gets or sets an Int2 with the components of the current Int2 </summary>
        public Int2 YX {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int2(this.Y, this.X);
            // value.X goes into Y and value.Y into X, the reverse of the getter, so reading YX
            // afterwards returns what was assigned. For example, assigning (1, 2) leaves X = 2 and
            // Y = 1.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { this.Y = value.X; this.X = value.Y; }
        }

        /// <summary> Gets an Int2 with the components of the current Int2 </summary>
        public Int2 YY {
            // There is no setter because both result components come from Y.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int2(this.Y, this.Y);
        }

        /// <summary> Gets an Int3 with the components of the current Int2 </summary>
        public Int3 XXX {
            // The three- and four-component swizzles are read-only and build a new vector on every
            // call, so changing the result never changes this vector.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int3(this.X, this.X, this.X);
        }

        /// <summary> Gets an Int3 with the components of the current Int2 </summary>
        public Int3 XXY {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int3(this.X, this.X, this.Y);
        }

        /// <summary> Gets an Int3 with the components of the current Int2 </summary>
        public Int3 XYX {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int3(this.X, this.Y, this.X);
        }

        /// <summary> Gets an Int3 with the components of the current Int2 </summary>
        public Int3 XYY {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int3(this.X, this.Y, this.Y);
        }

        /// <summary> Gets an Int3 with the components of the current Int2 </summary>
        public Int3 YXX {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int3(this.Y, this.X, this.X);
        }

        /// <summary> Gets an Int3 with the components of the current Int2 </summary>
        public Int3 YXY {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int3(this.Y, this.X, this.Y);
        }

        /// <summary> Gets an Int3 with the components of the current Int2 </summary>
        public Int3 YYX {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int3(this.Y, this.Y, this.X);
        }

        /// <summary> Gets an Int3 with the components of the current Int2 </summary>
        public Int3 YYY {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int3(this.Y, this.Y, this.Y);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 XXXX {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.X, this.X, this.X, this.X);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 XXXY {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.X, this.X, this.X, this.Y);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 XXYX {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.X, this.X, this.Y, this.X);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 XXYY {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.X, this.X, this.Y, this.Y);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 XYXX {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.X, this.Y, this.X, this.X);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 XYXY {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.X, this.Y, this.X, this.Y);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 XYYX {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.X, this.Y, this.Y, this.X);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 XYYY {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.X, this.Y, this.Y, this.Y);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 YXXX {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.Y, this.X, this.X, this.X);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 YXXY {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.Y, this.X, this.X, this.Y);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 YXYX {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.Y, this.X, this.Y, this.X);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 YXYY {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.Y, this.X, this.Y, this.Y);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 YYXX {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.Y, this.Y, this.X, this.X);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 YYXY {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.Y, this.Y, this.X, this.Y);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 YYYX {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.Y, this.Y, this.Y, this.X);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 YYYY {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.Y, this.Y, this.Y, this.Y);
        }

        /// <summary> Gets or sets the X component of the current Int2 </summary>
        public int R {
            // R and G are aliases for X and Y, so reading or writing them touches the same fields.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => this.X;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { this.X = value; }
        }

        /// <summary> Gets or sets the Y component of the current Int2 </summary>
        public int G {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => this.Y;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { this.Y = value; }
        }

        /// <summary> Gets an Int2 with the components of the current Int2 </summary>
        public Int2 RR {
            // This is read-only for the same reason as XX: both results come from X.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int2(this.X, this.X);
        }

        /// <summary> Gets or sets an Int2 with the components of the current Int2 </summary>
        public Int2 RG {
            // This reads and writes exactly like XY.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int2(this.X, this.Y);
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { this.X = value.X; this.Y = value.Y; }
        }

        /// <summary> Gets or sets an Int2 with the components of the current Int2 </summary>
        public Int2 GR {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int2(this.Y, this.X);
            // This uses the same mapping as the YX setter: value.X goes to Y and value.Y goes to
            // X.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { this.Y = value.X; this.X = value.Y; }
        }

        /// <summary> Gets an Int2 with the components of the current Int2 </summary>
        public Int2 GG {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int2(this.Y, this.Y);
        }

        /// <summary> Gets an Int3 with the components of the current Int2 </summary>
        public Int3 RRR {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int3(this.X, this.X, this.X);
        }

        /// <summary> Gets an Int3 with the components of the current Int2 </summary>
        public Int3 RRG {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int3(this.X, this.X, this.Y);
        }

        /// <summary> Gets an Int3 with the components of the current Int2 </summary>
        public Int3 RGR {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int3(this.X, this.Y, this.X);
        }

        /// <summary> Gets an Int3 with the components of the current Int2 </summary>
        public Int3 RGG {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int3(this.X, this.Y, this.Y);
        }

        /// <summary> Gets an Int3 with the components of the current Int2 </summary>
        public Int3 GRR {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int3(this.Y, this.X, this.X);
        }

        /// <summary> Gets an Int3 with the components of the current Int2 </summary>
        public Int3 GRG {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int3(this.Y, this.X, this.Y);
        }

        /// <summary> Gets an Int3 with the components of the current Int2 </summary>
        public Int3 GGR {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int3(this.Y, this.Y, this.X);
        }

        /// <summary> Gets an Int3 with the components of the current Int2 </summary>
        public Int3 GGG {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int3(this.Y, this.Y, this.Y);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 RRRR {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.X, this.X, this.X, this.X);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 RRRG {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.X, this.X, this.X, this.Y);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 RRGR {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.X, this.X, this.Y, this.X);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 RRGG {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.X, this.X, this.Y, this.Y);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 RGRR {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.X, this.Y, this.X, this.X);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 RGRG {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.X, this.Y, this.X, this.Y);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 RGGR {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.X, this.Y, this.Y, this.X);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 RGGG {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.X, this.Y, this.Y, this.Y);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 GRRR {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.Y, this.X, this.X, this.X);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 GRRG {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.Y, this.X, this.X, this.Y);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 GRGR {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.Y, this.X, this.Y, this.X);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 GRGG {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.Y, this.X, this.Y, this.Y);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 GGRR {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.Y, this.Y, this.X, this.X);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 GGRG {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.Y, this.Y, this.X, this.Y);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 GGGR {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.Y, this.Y, this.Y, this.X);
        }

        /// <summary> Gets an Int4 with the components of the current Int2 </summary>
        public Int4 GGGG {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Int4(this.Y, this.Y, this.Y, this.Y);
        }
        #endregion
    }
}
