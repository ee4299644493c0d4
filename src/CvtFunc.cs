using System;

namespace CommonsLib.Utility
{
    /// <summary>
    /// 类型转换函数
    /// </summary>
    public static class CvtFunc
    {
        /// <summary>
        /// null and DBNull give "", any other value its string.
        /// </summary>
        public static string ToString(object obj)
        {
            return (obj == null || obj == DBNull.Value) ? string.Empty : obj.ToString();
        }

        /// <summary>
        /// The first n characters: n past the end gives the whole string, n below 1 gives "".
        /// </summary>
        public static string ToLeftString(string str, int n)
        {
            if (n < 1)
            {
                return string.Empty;
            }
            return n >= str.Length ? str : str.Substring(0, n);
        }
    }
}
