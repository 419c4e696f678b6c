/*
 * Defines an abstract point whose coordinates, size and margin are supplied by subclasses, and
 * builds such points. Every factory overload ends in Create, which drives a geometry builder
 * through a fixed sequence and casts the built result back to a point. Equality first asks
 * TryQuickEquals for a shortcut answer and falls back to comparing all four values. Hashing
 * combines the options with the same four values.
 */
using System;

/// <summary>
/// A point geometry with an optional size and margin
/// </summary>
internal abstract class PointGeometry : CacheNode
{
	public abstract double X();

    public abstract double Y();

	public abstract double? Size();

    public abstract double? Margin();

    protected PointGeometry(ComponentOptions options, ProviderFactory factory) : base(options, factory)
    {
    }

    /// <summary>
    /// Creates a point from x and y
    /// </summary>
    /// <param name="x">x coordinate</param>
    /// <param name="y">y coordinate</param>
    /// <returns>The created point</returns>
    public static PointGeometry CreatePoint(double x, double y)
    {
        // Size and margin are both left null, so the point carries only its two coordinates.
        return Create(ComponentOptions.Default, x, y, default(double?), default(double?));
    }


    /// <summary>
    /// Creates a point from x, y and a size
    /// </summary>
    /// <param name="x">x coordinate</param>
    /// <param name="y">y coordinate</param>
    /// <param name="size">Size of the point</param>
    /// <returns>The created point</returns>
    public static PointGeometry CreatePointWithSize(double x, double y, double? size)
    {
        return Create(ComponentOptions.Default, x, y, size, default(double?));
    }


    /// <summary>
    /// Creates a point from x, y, a size and a margin
    /// </summary>
    /// <param name="x">x coordinate</param>
    /// <param name="y">y coordinate</param>
    /// <param name="size">Size of the point</param>
    /// <param name="margin">Margin of the point</param>
    /// <returns>The created point</returns>
    public static PointGeometry CreatePointWithSizeAndMargin(double x, double y, double? size, double? margin)
    {
        return Create(ComponentOptions.Default, x, y, size, margin);
    }


    /// <summary>
    /// Creates a point with the given options
    /// </summary>
    /// <param name="e">The component options</param>
    /// <param name="x">x coordinate</param>
    /// <param name="y">y coordinate</param>
    /// <param name="size">Size of the point</param>
    /// <param name="margin">Margin of the point</param>
    /// <returns>The created point</returns>
    public static PointGeometry Create(ComponentOptions e, double x, double y, double? size, double? margin)
    {
        ReaderFactory builder = ReaderFactory.Create();
        GeometryBuilder geometryBuilder = builder.GetGeometryBuilder();
        // The builder calls must run in this order: options and the point extent are set before
        // the single coordinate is added, and the figure is ended before the builder is closed;
        // only after that is the result read.
        geometryBuilder.SetOptions(e);
        geometryBuilder.SetExtent(Extent.Point);
        geometryBuilder.AddCoordinate(new Coordinate(x, y, size, margin));
        geometryBuilder.EndFigure();
        geometryBuilder.Close();
        // The cast assumes the builder produced a PointGeometry; any other result type makes the
        // cast throw InvalidCastException.
        return (PointGeometry)builder.GetResult();
    }


    /// <summary>
    /// Determines whether another point is equal to the current point
    /// </summary>
    /// <param name="other">The other point</param>
    /// <returns>True if other is equal to the current object, false otherwise</returns>
    public bool IsEquivalentTo(PointGeometry other)
    {
        // A non-null answer from TryQuickEquals settles the comparison without reading any
        // coordinates; null means it could not decide, and the values are compared.
        bool? local = TryQuickEquals(other);
        if (local.HasValue == false)
        {
            // Size and Margin are nullable, so == on them is true when both are null and false
            // when only one is null; for example, size 2 against a null size compares unequal.
            return this.X() == other.X() &&
                   this.Y() == other.Y() &&
                   this.Size() == other.Size() &&
                   this.Margin() == other.Margin();
        }
        else
        {
            return (local ?? false);
        }
    }

    /// <summary>
    /// Determines whether the specified System.Object is equal to the current object.
    /// </summary>
    /// <param name="obj">The System.Object to compare with the current object</param>
    /// <returns>true if the specified System.Object is equal to the current object; otherwise false.</returns>
    public override bool Equals(Object obj)
    {
        return this.IsEquivalentTo((obj as PointGeometry));
    }

    /// <summary>
    ///  Serves as a hash function for a particular type
    /// </summary>
    /// <returns>A hash code for the current object</returns>
    public override int GetHashCode()
    {
        ComponentOptions type = this.GetOptions();
        // An empty point puts 0 for both coordinates, and a null size or margin also puts 0. A
        // null size therefore gives the same array as a size of 0.0, so the two hash alike while
        // comparing unequal.
        double[] pointValues = new double[]
        {
            this.IsEmpty() ? 0 : this.X(),
            this.IsEmpty() ? 0 : this.Y(),
            this.Size() == null ? 0 : (this.Size() ?? default(double)), 
            this.Margin() == null ? 0 : (this.Margin() ?? default(double)), 
        };
        // The options take part in the hash, so points with equal values but different options can
        // get different hash codes.
        return HashHelper.Combine<double>(type, pointValues);
    }

}
