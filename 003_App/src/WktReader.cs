/*
 * Turns well-known text from a TextReader into builder calls, through either a Postgis-style or a
 * WKB-style geometry builder over the same target. The nested parser first handles the optional
 * reference prefix, then dispatches on one type keyword and descends recursively. Each geometry is
 * bracketed by BeginGeometry and EndGeometry, and each run of coordinates by BeginFigure, LineTo
 * and EndFigure. Whitespace tokens are skipped throughout, and structural errors surface as
 * FormatException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

internal sealed class WktReader : ReaderBase2<TextReader>
{
   /// <summary>
   /// When true, any coordinate beyond x and y in a point makes parsing fail instead of being
   /// passed to the builder.
   /// </summary>
   private bool allowOnlyTwoDimensions;

   public WktReader(SchedulerBase target) : this(target, false)
   {
   }

   public WktReader(SchedulerBase target, bool allowOnlyTwoDimensions) : base(target)
   {
      this.allowOnlyTwoDimensions = allowOnlyTwoDimensions;
   }

   /// <summary>
   /// Each parse creates a fresh parser and builder, so no parse state carries between inputs.
   /// </summary>
   protected override void ParseWithPostgisBuilder(TextReader input)
   {
      new WktParser(input, new PostgisGeometryBuilder(GetTarget()), allowOnlyTwoDimensions).Parse();
   }

   protected override void ParseWithWkbBuilder(TextReader input)
   {
      new WktParser(input, new WkbGeometryBuilder(GetTarget()), allowOnlyTwoDimensions).Parse();
   }

   private sealed class WktParser
   {
      private const int WhiteSpaceKind = 8;

      private readonly bool allowOnlyTwoDimensions;
      private readonly TokenScanner tokenizer;
      private readonly IGeometryBuilder builder;

      public WktParser(TextReader input, IGeometryBuilder builder, bool allowOnlyTwoDimensions)
      {
         tokenizer = new Tokenizer(input);
         this.builder = builder;
         this.allowOnlyTwoDimensions = allowOnlyTwoDimensions;
      }

      public void Parse()
      {
         ParseSrid();
         ParseTaggedText();
      }

      private bool IsTokenMatch(TokenKind kind, string text)
      {
         return tokenizer.GetCurrentToken().Matches((int)kind, text, StringComparison.OrdinalIgnoreCase);
      }

      /// <summary>
      /// Advances to the next non-whitespace token and returns false only when input runs out;
      /// unlike ReadOptionalToken it always consumes what it lands on.
      /// </summary>
      private bool NextToken()
      {
         while (tokenizer.MoveNextToken())
         {
            if (!tokenizer.GetCurrentToken().Matches(WhiteSpaceKind, null, StringComparison.Ordinal))
            {
               return true;
            }
         }
         return false;
      }

      private void ParseCollectionText()
      {
         if (!IsEmptyText())
         {
            ReadToken(TokenKind.LeftParen, null);
            ParseTaggedText();
            // Members are comma-separated and each is a full tagged geometry, so collections can
            // nest.
            while (ReadOptionalToken(TokenKind.Comma, null))
            {
               ParseTaggedText();
            }
            ReadToken(TokenKind.RightParen, null);
         }
      }

      private void ParseLineStringText()
      {
         if (!IsEmptyText())
         {
            ReadToken(TokenKind.LeftParen, null);
            // The first vertex opens the figure and later ones extend it, so a one-vertex line
            // still yields a figure.
            ParsePoint(true);
            while (ReadOptionalToken(TokenKind.Comma, null))
            {
               ParsePoint(false);
            }
            ReadToken(TokenKind.RightParen, null);
            // Closing the figure here gives a polygon one figure per ring.
            builder.EndFigure();
         }
      }

      /// <summary>
      /// Each part gets its own BeginGeometry and EndGeometry of partKind: a multipoint with two
      /// points produces two Point geometries nested in the outer one.
      /// </summary>
      private void ParseMultiGeometryText(Extent partKind, Action parsePart)
      {
         if (!IsEmptyText())
         {
            ReadToken(TokenKind.LeftParen, null);
            builder.BeginGeometry(partKind);
            parsePart.Invoke();
            builder.EndGeometry();
            while (ReadOptionalToken(TokenKind.Comma, null))
            {
               builder.BeginGeometry(partKind);
               parsePart.Invoke();
               builder.EndGeometry();
            }
            ReadToken(TokenKind.RightParen, null);
         }
      }

      private void ParsePoint(bool firstPoint)
      {
         double x = ReadDouble();
         double y = ReadDouble();
         double? z;
         // The third and fourth values are each optional and read in order; in two-dimension mode,
         // finding either one throws.
         if (TryReadOptionalNumber(out z) && allowOnlyTwoDimensions)
         {
            throw new FormatException(ExceptionMessages.GetNoArgText10());
         }
         double? m;
         if (TryReadOptionalNumber(out m) && allowOnlyTwoDimensions)
         {
            throw new FormatException(ExceptionMessages.GetNoArgText10());
         }
         // A null z or m reaches the builder either when the value is absent or when the keyword
         // form was read in its place.
         if (firstPoint)
         {
            builder.BeginFigure(x, y, z, m);
            return;
         }
         builder.LineTo(x, y, z, m);
      }

      private void ParsePointText()
      {
         if (!IsEmptyText())
         {
            ReadToken(TokenKind.LeftParen, null);
            ParsePoint(true);
            ReadToken(TokenKind.RightParen, null);
            builder.EndFigure();
         }
      }

      private void ParsePolygonText()
      {
         if (!IsEmptyText())
         {
            ReadToken(TokenKind.LeftParen, null);
            ParseLineStringText();
            while (ReadOptionalToken(TokenKind.Comma, null))
            {
               ParseLineStringText();
            }
            ReadToken(TokenKind.RightParen, null);
         }
      }

      private void ParseSrid()
      {
         // The prefix is a keyword text token, an equals sign, an integer and a semicolon; any
         // other first token leaves the stream untouched and the builder gets null.
         if (ReadOptionalToken(TokenKind.Text, ResourceLookup.GetString(-925733562)))
         {
            ReadToken(TokenKind.Equals, null);
            builder.SetCoordinateSystem(new int?(ReadInteger()));
            ReadToken(TokenKind.Semicolon, null);
            return;
         }
         builder.SetCoordinateSystem(default(int?));
      }

      private void ParseTaggedText()
      {
         // Running out of input where a type keyword is expected is reported with an empty token
         // text.
         if (!NextToken())
         {
            throw new FormatException(ExceptionMessages.FormatOneArg06(string.Empty));
         }

         // Upper-casing before comparison makes the type keyword case-insensitive.
         string typeName = tokenizer.GetCurrentToken().GetText().ToUpperInvariant();
         if (typeName == ResourceLookup.GetString(-925691712))
         {
            builder.BeginGeometry(Extent.Point);
            ParsePointText();
            builder.EndGeometry();
            return;
         }
         if (typeName == ResourceLookup.GetString(-925691692))
         {
            builder.BeginGeometry(Extent.LineString);
            ParseLineStringText();
            builder.EndGeometry();
            return;
         }
         if (typeName == ResourceLookup.GetString(-925691675))
         {
            builder.BeginGeometry(Extent.Polygon);
            ParsePolygonText();
            builder.EndGeometry();
            return;
         }
         if (typeName == ResourceLookup.GetString(-925691669))
         {
            builder.BeginGeometry(Extent.MultiPoint);
            ParseMultiGeometryText(Extent.Point, new Action(ParsePointText));
            builder.EndGeometry();
            return;
         }
         if (typeName == ResourceLookup.GetString(-925691900))
         {
            builder.BeginGeometry(Extent.MultiLineString);
            ParseMultiGeometryText(Extent.LineString, new Action(ParseLineStringText));
            builder.EndGeometry();
            return;
         }
         if (typeName == ResourceLookup.GetString(-925691886))
         {
            builder.BeginGeometry(Extent.MultiPolygon);
            ParseMultiGeometryText(Extent.Polygon, new Action(ParsePolygonText));
            builder.EndGeometry();
            return;
         }
         if (typeName == ResourceLookup.GetString(-925691859))
         {
            builder.BeginGeometry(Extent.Collection);
            ParseCollectionText();
            builder.EndGeometry();
            return;
         }
         // This kind has no body, so nothing is read after the keyword.
         if (typeName == ResourceLookup.GetString(-925691834))
         {
            builder.BeginGeometry(Extent.FullGlobe);
            builder.EndGeometry();
            return;
         }

         throw new FormatException(ExceptionMessages.FormatOneArg06(tokenizer.GetCurrentToken().GetText()));
      }

      /// <summary>
      /// Joins an integer token, an optional period and a fraction token: tokens 12, period, 5 give
      /// 12.5, parsed with the invariant culture.
      /// </summary>
      private double ReadDouble()
      {
         StringBuilder text = new StringBuilder();
         ReadToken(TokenKind.Number, null);
         text.Append(tokenizer.GetCurrentToken().GetText());
         if (ReadOptionalToken(TokenKind.Period, null))
         {
            text.Append('.');
            ReadToken(TokenKind.Number, null);
            text.Append(tokenizer.GetCurrentToken().GetText());
         }
         return double.Parse(text.ToString(), CultureInfo.InvariantCulture);
      }

      /// <summary>
      /// Consumes and returns true for the looked-up keyword token; callers then read no
      /// parentheses and emit no figure.
      /// </summary>
      private bool IsEmptyText()
      {
         return ReadOptionalToken(TokenKind.Text, ResourceLookup.GetString(-925691818));
      }

      private int ReadInteger()
      {
         ReadToken(TokenKind.Number, null);
         return XmlConvert.ToInt32(tokenizer.GetCurrentToken().GetText());
      }

      private bool TryReadOptionalNumber(out double? value)
      {
         StringBuilder text = new StringBuilder();
         // Unlike ReadDouble a missing number is not an error, but after a period a fraction token
         // is required.
         if (ReadOptionalToken(TokenKind.Number, null))
         {
            text.Append(tokenizer.GetCurrentToken().GetText());
            if (ReadOptionalToken(TokenKind.Period, null))
            {
               text.Append('.');
               ReadToken(TokenKind.Number, null);
               text.Append(tokenizer.GetCurrentToken().GetText());
            }
            value = new double?(double.Parse(text.ToString(), CultureInfo.InvariantCulture));
            return true;
         }
         value = default(double?);
         // Failing a number, a matching keyword token still counts as present, giving true with a
         // null value.
         return ReadOptionalToken(TokenKind.Text, ResourceLookup.GetString(-925691814));
      }

      /// <summary>
      /// Peeks past whitespace and consumes the next real token only when it matches the given kind
      /// and text.
      /// </summary>
      private bool ReadOptionalToken(TokenKind kind, string text)
      {
         Token token;
         while (tokenizer.TryPeekToken(out token))
         {
            if (token.Matches(WhiteSpaceKind, null, StringComparison.OrdinalIgnoreCase))
            {
               tokenizer.MoveNextToken();
            }
            else
            {
               if (token.Matches((int)kind, text, StringComparison.OrdinalIgnoreCase))
               {
                  tokenizer.MoveNextToken();
                  return true;
               }
               // A non-matching token stays in place, so the caller can try another alternative.
               return false;
            }
         }
         return false;
      }

      /// <summary>
      /// Mandatory counterpart: throws a FormatException naming the expected kind and text and the
      /// actual token when input ends or the token differs.
      /// </summary>
      private void ReadToken(TokenKind kind, string text)
      {
         if (!NextToken() || !IsTokenMatch(kind, text))
         {
            throw new FormatException(ExceptionMessages.FormatThreeArgs01(kind, text, tokenizer.GetCurrentToken()));
         }
      }
   }
}
