/// <summary>
/// Checks a parse-time Mode against a fixed or looked-up bound and throws a ParseException with a
/// formatted message when the bound is not met; otherwise each method returns silently. Most guards
/// set a lower bound of Mode.Single or Mode.Multiple and report the mode that was actually given.
/// Two guards cap the mode at Mode.Single, and the last two compare against a mode taken from a
/// resolved signature or from reader settings. Every check relies on Mode values being ordered,
/// with Mode.Single below Mode.Multiple.
/// </summary>
static class ArgumentGuards
{
  internal static void RequireOneOrMore(Mode mode)
  {
    if (mode < Mode.Single)
    {
      throw (new ParseException(ErrorMessages.OneOrMoreRequired(ValueFormatter.Format(mode))));
    }
  }

  internal static void RequireAtLeastTwoNamed(Mode mode, string name)
  {
    if (mode < Mode.Multiple)
    {
      throw (new ParseException(ErrorMessages.AtLeastTwoNamedRequired(name, ValueFormatter.Format(mode))));
    }
  }

  internal static void RequireAtLeastTwo(Mode mode)
  {
    if (mode < Mode.Multiple)
    {
      throw (new ParseException(ErrorMessages.AtLeastTwoRequired(ValueFormatter.Format(mode))));
    }
  }

  internal static void RequirePositiveIndex(Mode mode)
  {
    if (mode < Mode.Single)
    {
      throw (new ParseException(ErrorMessages.PositiveIndexRequired(ValueFormatter.Format(mode))));
    }
  }

  internal static void RequireAtLeastTwoStrict(Mode mode)
  {
    if (mode < Mode.Multiple)
    {
      throw (new ParseException(ErrorMessages.AtLeastTwoStrictRequired(ValueFormatter.Format(mode))));
    }
  }

  internal static void RequireAtLeastTwoInRange(Mode mode)
  {
    if (mode < Mode.Multiple)
    {
      throw (new ParseException(ErrorMessages.AtLeastTwoInRangeRequired(ValueFormatter.Format(mode))));
    }
  }

  internal static void RequireAtLeastTwoCount(Mode mode)
  {
    if (mode < Mode.Multiple)
    {
      throw (new ParseException(ErrorMessages.AtLeastTwoCountRequired(ValueFormatter.Format(mode))));
    }
  }

  /// <summary>
  /// Mode.Single itself passes, and so does anything below it; the message shows the limit
  /// Mode.Single, not the rejected mode.
  /// </summary>
  internal static void RequireAtMostOne(Mode mode)
  {
    if (mode > Mode.Single)
    {
      throw (new ParseException(ErrorMessages.NotAllowed(ResourceLookup.GetString(-925758780), ValueFormatter.Format(Mode.Single))));
    }
  }

  /// <summary>
  /// Same test as RequireAtMostOne; only the resource text put into the message differs.
  /// </summary>
  internal static void RequireNotMultiple(Mode mode)
  {
    if (mode > Mode.Single)
    {
      throw (new ParseException(ErrorMessages.NotAllowed(ResourceLookup.GetString(-925758763), ValueFormatter.Format(Mode.Single))));
    }
  }

  internal static void RequireAtLeastTwoSized(Mode mode)
  {
    if (mode < Mode.Multiple)
    {
      throw (new ParseException(ErrorMessages.AtLeastTwoSizedRequired(ValueFormatter.Format(mode))));
    }
  }

  /// <summary>
  /// Resolves the identifier under the filter, and the mode must not fall below the mode of the
  /// signature's target. If resolution returns null, nothing is checked.
  /// </summary>
  internal static void RequireWithinDimension(Mode mode, IdentifierToken identifier, Filter filter)
  {
    ResolvedSignature signature = ScopeResolver.Resolve(filter, identifier);
    if (signature != null && mode < signature.GetTarget().GetMode())
    {
      // The message carries the identifier, then the required target mode, then the given mode.
      throw (new ParseException(ErrorMessages.DimensionExceeded(NameFormatter.Format(identifier), ValueFormatter.Format(signature.GetTarget().GetMode()), ValueFormatter.Format(mode))));
    }
  }

  internal static void RequireAtLeastTwoIndex(Mode mode)
  {
    if (mode < Mode.Multiple)
    {
      throw (new ParseException(ErrorMessages.AtLeastTwoIndexRequired(ValueFormatter.Format(mode))));
    }
  }

  /// <summary>
  /// This is an upper bound: a mode equal to the settings' mode passes, and only a greater one
  /// throws.
  /// </summary>
  internal static void RequireNotBeyondCount(Mode mode, ReaderSettings settings)
  {
    if (mode > settings.GetMode())
    {
      throw (new ParseException(ErrorMessages.CountExceeded(ValueFormatter.Format(mode), ValueFormatter.Format(settings.GetMode()))));
    }
  }
}
