using System.IO;
using System.Text;

internal abstract class TokenScanner
{
    private TextReader _reader;
    private Token _prev;
    private Token _prev2;

    protected abstract bool ClassifyCharacter(char c, int? tokenType, out int newTokenType);

    protected TokenScanner(TextReader reader)
    {
        this._reader = reader;
    }

    public Token GetCurrentToken()
    {
        return _prev;
    }

    public bool TryPeekToken(out Token tok)
    {
        if (_prev2 != null)
        {
            tok = _prev2;
            return true;
        }
        Token t = _prev;
        if (MoveNextToken())
        {
            _prev2 = _prev;
            tok = _prev;
            _prev = t;
            return true;
        }
        else
        {
            _prev2 = null;
            tok = null;
            _prev = t;
            return false;
        }
    }

    public bool MoveNextToken()
    {
        if (_prev2 != null)
        {
            _prev = _prev2;
            _prev2 = null;
            return true;
        }
        Token previous = GetCurrentToken();
        StringBuilder tokenValue = null;
        bool finished = false;
        int? tokenType = null;
        int val;
        while (!finished && (val = this._reader.Peek()) >= 0)
        {
            char c = (char)val;
            int newTokenType;
            finished = ClassifyCharacter(c, tokenType, out newTokenType);
            if (tokenType == null)
            {
                tokenType = newTokenType;
                tokenValue = new StringBuilder();
                tokenValue.Append(c);
                this._reader.Read();
            }
            else if (newTokenType == tokenType)
            {
                tokenValue.Append(c);
                this._reader.Read();
            }
            else
            {
                finished = true;
            }
        }
        if (tokenType != null)
        {
            Token token = new Token();
            token.SetValue(tokenValue.ToString());
            token.SetTokenType(tokenType.Value);
            _prev = token;
        }

        return (previous != _prev);
    }
}
