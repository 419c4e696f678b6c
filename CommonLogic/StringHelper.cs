using System.Collections.Generic;

namespace CommonLogic.Components
{
    public static partial class StringHelper
    {
        /// <summary>True when both lists hold the same strings in the same order.</summary>
        public static bool CompareLists(List<string> first, List<string> second)
        {
            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }
            for (int i = 0; i < first.Count; i++)
            {
                if (first[i] != second[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
