using System;
using System.Linq;

namespace Evvitor.Base.Canvas.Utilities
{
  /// <summary>
  /// Provides 2-dimensional vectors without using Dot and Cross products (special for negative axis).
  /// </summary>

  [Serializable()]
  internal struct Vector2D : IComparable, IComparable<Vector2D>, IEquatable<Vector2D>, IFormattable
  {
    #region Public Members
    #region Constructors and Constants

    /// <summary>
    /// Chaining to this() initialises the auto-property backing fields so X and Y can be assigned
    /// inside a struct constructor.
    /// </summary>
    internal Vector2D(float x, float y)
      : this()
    {
      this.X = x;
      this.Y = y;
    }

    #endregion
    #region Properties

    /// <summary>
    /// Returns the magnitude of the vector or the distance between the origin(0,0).
    /// Uses Square root extensively, sacrificing performance for accuracy.
    /// </summary>

    internal float Magnitude
    {
      // Magnitude is the square root of X² + Y², e.g. (3, 4) gives 5.
      get { return (float)(Math.Sqrt(this.SumComponentSqrs())); }
      set
      {
        // Both checks run before anything changes, so a failed set leaves the vector as it was. A
        // value of 0 is allowed and gives (0, 0).
        if(value < 0)
          throw new ArgumentOutOfRangeException("value", value,
              NEGATIVE_MAGNITUDE);
        else if(this.Equals(new Vector2D(0, 0)))
          throw new ArgumentException(ORIGIN_VECTOR_MAGNITUDE, "this");

        // Keeps the direction and rescales the length, e.g. (3, 4) set to 10 becomes (6, 8).
        this = Vector2D.Normalize(this) * value;
      }
    }

    /// <summary>
    /// The X component of the vector
    /// </summary>

    internal float X { get; set; }

    /// <summary>
    /// The Y component of the vector
    /// </summary>

    internal float Y { get; set; }

    #endregion
    #region Operators


    ///<exclude/> 
    public static bool operator !=(Vector2D v1, Vector2D v2)
    {
      return (!(v1 == v2));
    }

    ///<exclude/> 
    public static Vector2D operator *(Vector2D v1, float s2)
    {
      return new Vector2D(v1.X * s2, v1.Y * s2);
    }

    ///<exclude/> 
    public static Vector2D operator *(float s1, Vector2D v2)
    {
      return v2 * s1;
    }

    ///<exclude/> 
    public static Vector2D operator +(Vector2D v1)
    {
      return new Vector2D(v1.X, v1.Y);
    }

    ///<exclude/> 
    public static Vector2D operator +(Vector2D v1, Vector2D v2)
    {
      return new Vector2D(v1.X + v2.X, v1.Y + v2.Y);
    }

    ///<exclude/> 
    public static Vector2D operator -(Vector2D v1)
    {
      return new Vector2D(-v1.X, -v1.Y);
    }

    ///<exclude/> 
    public static Vector2D operator -(Vector2D v1, Vector2D v2)
    {
      return new Vector2D(v1.X - v2.X, v1.Y - v2.Y);
    }

    ///<exclude/> 
    public static Vector2D operator /(Vector2D v1, float s2)
    {
      return new Vector2D(v1.X / s2, v1.Y / s2);
    }

    ///<exclude/> 
    public static bool operator <(Vector2D v1, Vector2D v2)
    {
      // The ordering operators compare squared lengths and skip the square root. (3, 4) and (4, 3)
      // rank equal here although == says they differ.
      return v1.SumComponentSqrs() < v2.SumComponentSqrs();
    }

    ///<exclude/> 
    public static bool operator <=(Vector2D v1, Vector2D v2)
    {
      return v1.SumComponentSqrs() <= v2.SumComponentSqrs();
    }

    ///<exclude/> 
    public static bool operator ==(Vector2D v1, Vector2D v2)
    {
      // The tolerance rounds to the smallest positive float, so this is close to an exact
      // component-wise comparison.
      return (Math.Abs(v1.X - v2.X) <= EqualityTolerence)
            && (Math.Abs(v1.Y - v2.Y) <= EqualityTolerence);
    }

    ///<exclude/> 
    public static bool operator >(Vector2D v1, Vector2D v2)
    {
      return v1.SumComponentSqrs() > v2.SumComponentSqrs();
    }

    ///<exclude/> 
    public static bool operator >=(Vector2D v1, Vector2D v2)
    {
      return v1.SumComponentSqrs() >= v2.SumComponentSqrs();
    }

    #endregion
    #region Interface Members
    #region IComparable, IComparable<Vector2D> Members

    /// <summary>
    /// Vectors are ranked by their sum of component's squares, thus the vector 
    /// with largest magnitude has the highest rank.
    /// </summary>
    /// <param name="other">Another Vector2D</param>
    /// <returns>
    /// -1 -> this < other 
    /// 0 -> this = other
    /// 1 -> this > other (except for 0,0)
    /// </returns>

    public int CompareTo(Vector2D other)
    {
      // Ranks by length only, so two different vectors of equal length return 0.
      if(this < other)
        return -1;
      else if(this > other)
        return 1;
      else
        return 0;
    }
    
    ///<exclude/>
    public int CompareTo(object other)
    {
      if(other is Vector2D)
        return this.CompareTo((Vector2D)other);

      throw new ArgumentException(NON_VECTOR_COMPARISON + "\n" + ARGUMENT_TYPE
          + other.GetType().ToString(), "other");
    }

    #endregion
    #region IEquatable<Vector2D> Members

    ///<exclude/>
    public override bool Equals(object other)
    {
      return (other is Vector2D) && ((Vector2D)other == this);
    }

    ///<exclude/>
    public bool Equals(Vector2D other)
    {
      return other == this;
    }

    ///<exclude/>
    public override int GetHashCode()
    {
      // The sum is truncated to int, so (1.2, 0.3) and (0.5, 1.0) share hash 1.
      return (int)((this.X + this.Y) % Int32.MaxValue);
    }

    #endregion
    #region IFormattable Members

    ///<exclude/>
    public override string ToString()
    {
      return this.ToString(null, null);
    }

    ///<exclude/>
    public string ToString(string format, IFormatProvider formatProvider)
    {
      // A null or empty format uses the current culture's default float formatting for both
      // components.
      if(format == null || format == "")
        return string.Format("({0}, {1})", this.X, this.Y);
      else
      {
        // A leading 'x' or 'y' selects a single component, and the rest of the string is passed on
        // as that float's format.
        char formatCode = format[0];
        string precision = null;

        if(format.Length > 1)
          precision = format.Substring(1);

        switch(formatCode)
        {
          case 'x':
            return this.X.ToString(precision, formatProvider);
          case 'y': 
            return this.Y.ToString(precision, formatProvider);
          default:  
            // Any other format is applied whole to both components, e.g. "F2" gives "(1.50,
            // 2.00)".
            return string.Format("({0}, {1})", this.X.ToString(format, formatProvider)
                , this.Y.ToString(format, formatProvider));
        }
      }
    }

    #endregion
    #endregion
    #endregion
    #region Static Members
    /// <summary>
    /// Uses real (floating-point x-y) Cartesian coordinates and returns an angle 
    /// in radians measured counter-clockwise from the positive X axis.
    /// </summary>
    /// <returns>Angle in Radians</returns>

    internal float Angle()
    {
      // Normalize throws for (0, 0), so the origin has no angle.
      Vector2D normalized = Vector2D.Normalize(this);
      double angleRad = 0;

      // The result lies in [0, 2π]. On an axis the earlier branch wins, e.g. (0, -1) takes the
      // third branch: π - asin(-1) = 3π/2.
      if(normalized.X >= 0 && normalized.Y >= 0)
        angleRad = Math.Asin(normalized.Y);
      else if(normalized.X <= 0 && normalized.Y >= 0)
        angleRad = Math.PI - Math.Asin(normalized.Y);
      else if(normalized.X <= 0 && normalized.Y <= 0)
        angleRad = Math.PI - Math.Asin(normalized.Y);
      else if(normalized.X >= 0 && normalized.Y <= 0)
        angleRad = (2 * Math.PI) + Math.Asin(normalized.Y);

      return (float)angleRad;
    }

    /// <summary>
    /// Subtracts two angles and returns the angle between the two vectors.
    /// </summary>
    ///
    /// <param name="v1">First Vector</param>
    /// <param name="v2">Second Vector</param>
    /// <returns>The angle (in radians) between the two vectors</returns>

    internal static float Angle(Vector2D v1, Vector2D v2)
    {
      // Counter-clockwise from v1 to v2, not wrapped, so the range is (-2π, 2π). For example, (1,
      // 0) to (0, 1) gives π/2.
      return (v2.Angle() - v1.Angle());
    }

    /// <summary>
    /// Converts a vector into a normalized vector (Magnitude = 1)
    /// </summary>
    ///
    /// <param name="v1">The vector to be normalized</param>
    
    internal static Vector2D Normalize(Vector2D v1)
    {
      float vm = v1.Magnitude;

      // Only an exact zero length is rejected. Tiny vectors still divide.
      if(vm == 0)
        throw new DivideByZeroException(NORMALIZE_0);

      // One division and two multiplications, e.g. (3, 4) times 1/5 gives (0.6, 0.8).
      float inverseMagnitute = 1 / vm;

      return new Vector2D(v1.X * inverseMagnitute, v1.Y * inverseMagnitute);
    }

    ///<exclude/>
    internal static float RadiandToDegree(float d)
    {
      // π radians gives 180.
      return (float)(180 / Math.PI * d);
    }

    /// <summary>
    /// Squares both the components
    /// </summary>
    internal static Vector2D SqrComponents(Vector2D v1)
    {
      return new Vector2D(v1.X * v1.X, v1.Y * v1.Y);
    }

    ///<exclude/>
    internal static float SumComponents(Vector2D v1)
    {
      return v1.X + v1.Y;
    }

    /// <exclude/>
    internal float SumComponents()
    {
      return Vector2D.SumComponents(this);
    }

    ///<exclude/>
    internal static float SumComponentSqrs(Vector2D v1)
    {
      // Squared length, e.g. (3, 4) gives 9 + 16 = 25.
      return (Vector2D.SqrComponents(v1)).SumComponents();
    }

    ///<exclude/>
    internal float SumComponentSqrs()
    {
      return Vector2D.SumComponentSqrs(this);
    }
    #endregion
    #region Private Members
    private const string ARGUMENT_TYPE = "The argument provided is a type of ";
    internal const float EqualityTolerence = 1E-45F;
    private const string NEGATIVE_MAGNITUDE = "The magnitude of a Vector2D must be a positive value, (i.e. greater than 0)";
    private const string NON_VECTOR_COMPARISON = "Cannot compare a Vector2D to a non-Vector2D";
    private const string NORMALIZE_0 = "Can not normalize a vector when it's magnitude is zero";
    private const string ORIGIN_VECTOR_MAGNITUDE = "Cannot change the magnitude of Vector2D(0,0)";
    #endregion
  }
}
