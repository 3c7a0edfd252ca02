using System.Collections;

namespace DisplayManagerCore.Utils
{
    /// <summary>
    /// Value equality of feature values (boxed int, bool and string, and lists of them), for change detection.
    /// </summary>
    public static class Comparator
    {
        public static bool AreValuesEqual(object left, object right)
        {
            if (left is IList leftList && right is IList rightList)
            {
                if (leftList.Count != rightList.Count)
                {
                    return false;
                }
                for (int i = 0; i < leftList.Count; i++)
                {
                    if (!AreValuesEqual(leftList[i], rightList[i]))
                    {
                        return false;
                    }
                }
                return true;
            }
            return Equals(left, right);
        }
    }
}
