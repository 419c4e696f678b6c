/// <summary>
/// Adapts the geometry-builder interface onto a ChartBuilder, keeping no state except the builder
/// reference. Each override passes its arguments to one builder member. Before forwarding, the four
/// bound values are packed into a PointData and an optional position is turned into
/// ComponentOptions.
/// </summary>
internal sealed class ForwardingSink :
    IGeometryBuilder
{
    private readonly ChartBuilder builder;
    public ForwardingSink(SchedulerBase scheduler)
    {
        // The cast throws InvalidCastException when the scheduler is not a ChartBuilder, so a
        // wrong scheduler fails at construction rather than at the first forwarded call.
        this.builder = (ChartBuilder)scheduler;
    }

    [global::System.Runtime.CompilerServices.SpecialName()]
    public override bool IsSupported()
    {
        return true;
    }
    internal override void ApplyPosition(
        global::System.Nullable<int> position)
    {
        var options = ComponentOptions.hht(position);
        this.builder.__nbe685366d1fe3e4d2c5c45f7(options);
    }
    internal override void Flush()
    {
        this.builder.__n7367a359201f42634db8bb87();
    }
    internal override void Apply(
        Extent extent)
    {
        this.builder.__n07393f6acdd8fa991aa375eb(extent);
    }
    internal override void AddBounds(
        double x,
        double y,
        global::System.Nullable<double> lower,
        global::System.Nullable<double> upper)
    {
        this.builder.__nab9ef7e02033a87bc62e3c4d(new PointData(x, y, lower, upper));
    }
    internal override void RemoveBounds(
        double x,
        double y,
        global::System.Nullable<double> lower,
        global::System.Nullable<double> upper)
    {
        this.builder.__n17697030d9eba4645adc5a47(new PointData(x, y, lower, upper));
    }
    internal override void Commit()
    {
        this.builder.__n624d2144475c4d04af36e710();
    }
    internal override void Rollback()
    {
        this.builder.__nc1058df533ab2696f577c83e();
    }
}
