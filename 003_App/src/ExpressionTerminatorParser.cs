/*
 * Closes a clause: the lexer's current token must be a comma or the end of input, and any other
 * token means the line is malformed.
 */
using System;

sealed class ExpressionTerminatorParser : ClauseBase {
  #region Constructors

  public ExpressionTerminatorParser(String line, Int32 lineNumber) : base(line, lineNumber) { }
  #endregion

  #region Internal methods

  internal override ParseNode ParseNext(Boolean wasEscaped, ParseContext context) {
    if (HasMoreItems(false)) {
      // The message carries the lexer's current position, which is where a comma was expected.
      throw new ParseException(ErrorMessages.CorruptedLineExpectedComma(Lexer.GetPosition()));
    }
    return new ParseNode(context);
  }

  internal override Boolean HasMoreItems(Boolean wasEscaped) {
    return Lexer.GetCurrentToken().Kind != TokenKind2.End && Lexer.GetCurrentToken().Kind != TokenKind2.Comma;
  }
  #endregion
}
