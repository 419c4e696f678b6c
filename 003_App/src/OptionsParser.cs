/*
 * Parses an optional parenthesised option list into a ParseNode. ParseOptions walks the tokens,
 * matches each option name against a name table that is built once and shared, and reads the value
 * through ReadOptionValue or a dedicated parser. Without an opening parenthesis, HasMoreOptions
 * decides whether any trailing token is an error. Options never given stay null in the result, and
 * a repeated option keeps its last value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class OptionsParser : ClauseBase
{
   public OptionsParser(string name, int position)
      : base(name, position)
   {
   }

   internal override ParseNode ParseOptions(bool allowSemiColon, ParseContext context)
   {
      Binding binding = null;
      ResultItem resultItem = null;
      ObjectName objectName = null;
      FilterExpression filter = null;
      string firstLimitText, secondLimitText, optionName, bindingText; LookupBinder bindingBinder;
      string resultText; LookupBinder resultBinder;
      string modeText;
      long? firstLimit = null;
      long? secondLimit = null;
      Toggle? mode = null;

      if (Lexer.ytq().xxn == TokenKind2.OpenParen)
      {
         // Each pass must end in a continue after a recognised option; any other path reaches the
         // throw below, so an unknown or unnamed entry stops the parse.
         while (Lexer.ytz().xxn != TokenKind2.CloseParen)
         {
            if ((optionName = Lexer.ytx().xxo) != null)
            {
               // The name-to-index table is built only on first use and kept in a static field
               // shared by all instances; Add throws if two looked-up names are equal.
               if (ElementNameCache.ykv == null)
               {
                  var names = new Dictionary<string, int>(7);
                  names.Add(ResourceLookup.con(-925759528), 0);
                  names.Add(ResourceLookup.con(-925759506), 1);
                  names.Add(ResourceLookup.con(-925759491), 2);
                  names.Add(ResourceLookup.con(-925759744), 3);
                  names.Add(ResourceLookup.con(-925759724), 4);
                  names.Add(ResourceLookup.con(-925755666), 5);
                  names.Add(ResourceLookup.con(-925759705), 6);
                  ElementNameCache.ykv = names;
               }

               int optionIndex;
               if (ElementNameCache.ykv.TryGetValue(optionName, out optionIndex))
               {
                  switch (optionIndex)
                  {
                     case 0:
                        Lexer.ytx();
                        bindingText = ReadOptionValue();
                        bindingBinder = new LookupBinder(kfj());
                        binding = bindingBinder.utb(bindingText);
                        continue;
                     case 1:
                        Lexer.ytx();
                        resultText = ReadOptionValue();
                        resultBinder = new LookupBinder(kfj());
                        // Single requires exactly one result item, so an empty or multi-item
                        // result throws InvalidOperationException instead of a ParseException.
                        resultItem = resultBinder.utc(resultText).Single();
                        continue;
                     case 2:
                        Lexer.ytx();
                        firstLimitText = ReadOptionValue();
                        long firstValue;
                        // Non-numeric or out-of-range text, such as 9223372036854775808, fails
                        // TryParse and becomes a parse error, while "42" gives 42.
                        if (!long.TryParse(firstLimitText, out firstValue))
                           throw new ParseException(ErrorMessages.xpc(firstLimitText));
                        firstLimit = firstValue;
                        continue;
                     case 3:
                        Lexer.ytx();
                        secondLimitText = ReadOptionValue();
                        long secondValue;
                        if (!long.TryParse(secondLimitText, out secondValue))
                           throw new ParseException(ErrorMessages.xpd(secondLimitText));
                        secondLimit = secondValue;
                        continue;
                     case 4:
                        Lexer.ytx();
                        modeText = ReadOptionValue();
                        // Matching is case-sensitive, so read_only is rejected. The continue
                        // inside this switch resumes the while loop.
                        switch (modeText)
                        {
                           case "READ_ONLY":
                              mode = Toggle.READ_ONLY;
                              continue;
                           case "READ_WRITE":
                              mode = Toggle.READ_WRITE;
                              continue;
                        }
                        throw new ParseException(ErrorMessages.xpa(Lexer.yts()));
                     case 5:
                        Lexer.ytx();
                        objectName = __ncbb816d12b7c0f9e358cf695();
                        continue;
                     case 6:
                        Lexer.ytx();
                        filter = __nb02828059fbf258323e87206();
                        continue;
                  }
               }
            }
            throw new ParseException(ErrorMessages.xpa(Lexer.yts()));
         }
      }
      else if (HasMoreOptions(allowSemiColon))
         throw new ParseException(ErrorMessages.xpa(Lexer.yts()));

      return new ParseNode(context, binding, resultItem, firstLimit, secondLimit, mode, objectName, filter);
   }

   internal override bool HasMoreOptions(bool allowSemiColon)
   {
      // When semicolons are not allowed, only end of input or a comma ends the clause; when they
      // are allowed, a semicolon ends it too.
      if (false == allowSemiColon)
         return Lexer.ytq().xxn != TokenKind2.End && Lexer.ytq().xxn != TokenKind2.Comma;
      return Lexer.ytq().xxn != TokenKind2.End && Lexer.ytq().xxn != TokenKind2.Comma && Lexer.ytq().xxn != TokenKind2.SemiColon;
   }

   private string ReadOptionValue()
   {
      if (Lexer.ytq().xxn != TokenKind2.Equal)
         throw new ParseException(ErrorMessages.xpa(Lexer.yts()));

      Lexer.ytx();
      // The value is the raw text from offset Lexer.ytt() up to the first semicolon, so "10; rest"
      // gives "10". With no semicolon, the whole remainder is returned.
      var value = Lexer.yts().Substring(Lexer.ytt()).Split(';').First();
      // Tokens are skipped up to the semicolon, and the call after the loop moves past it so the
      // caller's loop starts at the next option.
      while (Lexer.ytz().xxn != TokenKind2.SemiColon)
         Lexer.ytx();

      Lexer.ytx();
      return value;
   }
}
