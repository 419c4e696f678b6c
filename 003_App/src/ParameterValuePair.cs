using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

/// <summary>
/// Holds a parameter name together with its values.
/// </summary>
/// <typeparam name="T0">Type of the Parameter</typeparam>
/// <typeparam name="T1">Type of the Value</typeparam>
internal sealed class ParameterValuePair<T0, T1>
{
    /// <summary>
    /// The name of the parameter
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T0 parameterName;

    /// <summary>
    /// The value which belongs to the parameter
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T1 values;

    /// <summary>
    /// Initializes a new instance of the ParameterValuePair class.
    /// </summary>
    /// <param name="parameterName">Name of the parameter</param>
    /// <param name="values">The value of the parameter</param>
    [DebuggerHidden]
    public ParameterValuePair(T0 parameterName, T1 values)
        : base()
    {
        this.parameterName = parameterName;
        this.values = values;
    }

    /// <summary>
    /// Gets the name of the parameter.
    /// </summary>
    public T0 ParameterName
    {
        get { return parameterName; }
    }

    /// <summary>
    /// Gets the corresponding values
    /// </summary>
    public T1 Values
    {
        get { return values; }
    }

    /// <summary>
    /// Creates and returns a string representation of the current instance.
    /// </summary>
    /// <returns>A string representation of the current instance.</returns>
    [DebuggerHidden]
    public override string ToString()
    {
        StringBuilder builder = new StringBuilder(ResourceLookup.GetString(-925729408));
        builder.Append(this.parameterName);
        builder.Append(ResourceLookup.GetString(-925729383));
        builder.Append(this.values);
        builder.Append(ResourceLookup.GetString(-925729365));
        return builder.ToString();
    }

    /// <summary>
    /// Determines whether the specified System.Object is equal to the current instance.
    /// </summary>
    /// <param name="obj">The System.Object to compare with the current instance</param>
    /// <returns>true if the specified System.Object is equal to the current instance; otherwise, false.</returns>
    [DebuggerHidden]
    public override bool Equals(object obj)
    {
        ParameterValuePair<T0, T1> another = obj as ParameterValuePair<T0, T1>;
        return another != null &&
            EqualityComparer<T0>.Default.Equals(this.parameterName, another.parameterName) &&
            EqualityComparer<T1>.Default.Equals(this.values, another.values);
    }

    /// <summary>
    /// Serves as a hash function for a particular type. Suitable for use in hashing algorithms 
    /// and data structures like a hash table
    /// </summary>
    /// <returns>A hash code for the object</returns>
    [DebuggerHidden]
    public override int GetHashCode()
    {
        int hashCode = unchecked((int)2138732159);
        hashCode = unchecked(hashCode * (int)(-1521134295) + EqualityComparer<T0>.Default.GetHashCode(this.parameterName));
        hashCode = unchecked(hashCode * (int)(-1521134295) + EqualityComparer<T1>.Default.GetHashCode(this.values));
        return hashCode;
    }
}
