namespace Uranium_Exchange
{
    static class PowerShellString
    {
        // Escapes a value for use inside a PowerShell double-quoted string
        public static string Escape(string Value)
        {
            if (Value == null)
            {
                return "";
            }

            var Escaped = new System.Text.StringBuilder();
            foreach (char c in Value)
            {
                if (c == '`' || c == '$' || c == '"' || c == '\u201C' || c == '\u201D' || c == '\u201E')
                {
                    Escaped.Append('`');
                }
                Escaped.Append(c);
            }
            return Escaped.ToString();
        }
    }
}
