/// <summary>
/// Empty abstract base for application expressions that adds no state or behavior beyond
/// IAnnotated.
/// </summary>
internal abstract class ApplicationBase : IAnnotated {
    protected ApplicationBase() {
    }
}
