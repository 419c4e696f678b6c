/// <summary>
/// Takes one object and returns an int result for it.
/// </summary>
internal delegate int ComparisonHandler(object value);
