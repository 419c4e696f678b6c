using System.Text;

namespace CommonLogic.Components
{
    public static partial class StringHelper
    {
        /// <summary>Each character of the text as its hex code (two digits per byte of its UTF-8 form).</summary>
        public static string TextAsHex(string text)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(text ?? string.Empty))
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        public static int CountOccurence(string text, char c)
        {
            int count = 0;
            foreach (char x in text ?? string.Empty)
                if (x == c)
                    count++;
            return count;
        }
    }
}
