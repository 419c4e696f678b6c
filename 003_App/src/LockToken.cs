/*
 * Represents a lock token as a value type that holds an identifier and a revision, with one
 * constructor that parses the identifier from text. Equality, the == and != operators and the
 * typed Equals all end in the object Equals override, which compares both fields. The hash mixes
 * the two fields with XOR. Sequential layout with 4-byte packing fixes the field order in memory.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

/// <summary>
/// A lock token made of an identifier and a revision
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct LockToken : IEquatable<LockToken>
{
    private Guid grid;

    private int dimension;

    /// <summary>
    /// Initializes a new instance of the LockToken structure.
    /// </summary>
    /// <param name="grid">The identifier</param>
    /// <param name="dim">The revision</param>
    public LockToken(Guid grid, int dim)
    {
        this.grid = grid;
        this.dimension = dim;
    }

    /// <summary>
    /// Initializes a new instance of the LockToken structure.
    /// </summary>
    /// <param name="grid">The identifier as a string</param>
    /// <param name="dim">The revision</param>
    public LockToken(string grid, int dim)
    {
        // new Guid(string) throws on null or on text it cannot parse as a GUID, so a bad
        // identifier fails here, at construction.
        this.grid = new Guid(grid);
        this.dimension = dim;
    }

    /// <summary>
    /// Returns the identifier
    /// </summary>
    /// <returns>The identifier</returns>
    public Guid GetGuid()
    {
        return this.grid;
    }

    /// <summary>
    /// Returns the revision
    /// </summary>
    /// <returns>The revision</returns>
    public int GetRevision()
    {
        return this.dimension;
    }

    /// <summary>
    /// Indicates whether the current LockToken is equal to another LockToken.
    /// </summary>
    /// <param name="other">A token to compare to the current one.</param>
    /// <returns>true if the other token has the same identifier and revision; otherwise, false.</returns>
    public bool Equals(LockToken other)
    {
        // Boxes this token and hands it to the object override on other, so both Equals overloads
        // share one comparison.
        return other.Equals((Object)this);
    }

    /// <summary>
    /// Returns a 32-bit signed integer hash code based on the value of this instance.
    /// </summary>
    /// <returns>A 32-bit signed integer hash code.</returns>
    public override int GetHashCode()
    {
        // XOR of the identifier's hash and the revision. Equal tokens always get equal hashes; a
        // revision of 0 leaves the identifier's hash unchanged.
        return this.grid.GetHashCode() ^ this.dimension;
    }

    /// <summary>
    /// Indicates whether this instance and a specified System.Object represent the same value.
    /// </summary>
    /// <param name="obj">An object to compare to this instance.</param>
    /// <returns>true if obj is a LockToken and equals the value of this instance; otherwise, false.</returns>
    public override bool Equals(Object obj)
    {
        // A null reference can never be a boxed token, so it is rejected before the type test.
        if (obj == null)
        {
            return false;
        }

        // Only a boxed LockToken passes this test; any other type, even a bare Guid with the same
        // value, compares unequal.
        if (!(obj is LockToken))
        {
            return false;
        }

        LockToken rep = (LockToken)obj;
        return (rep.grid.Equals(this.grid) && (rep.dimension == this.dimension));
    }


    /// <summary>
    /// Compares if the left token represents the same value as the right token.
    /// </summary>
    /// <param name="left">The left token</param>
    /// <param name="right">The right token</param>
    /// <returns>true if both tokens are equal; otherwise, false.</returns>
    public static Boolean operator ==(LockToken left, LockToken right)
    {
        // LockToken is a struct, so neither operand can be null, and the typed Equals can be
        // called directly.
        return left.Equals(right);
    }

    /// <summary>
    /// Compares if the left token does not represent the same value as the right token.
    /// </summary>
    /// <param name="left">The left token</param>
    /// <param name="right">The right token</param>
    /// <returns>true if the tokens differ; otherwise, false.</returns>
    public static Boolean operator !=(LockToken left, LockToken right)
    {
        return !left.Equals(right);
    }

    /// <summary>
    /// Returns a string representation of the LockToken
    /// </summary>
    /// <returns>The string representation</returns>
    public override String ToString()
    {
        // The invariant culture keeps the revision number's text the same under every current
        // culture. The message format and the identifier's format string both come from resource
        // lookups.
        return String.Format(CultureInfo.InvariantCulture, LocalizedStrings.GetMessage44(), this.grid.ToString(ResourceLookup.GetString(-925631347)), this.dimension);
    }
}
