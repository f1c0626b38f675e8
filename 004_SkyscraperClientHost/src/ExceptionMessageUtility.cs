/*
 * Joins the messages of an exception and each nested inner exception, outermost first, one per
 * line.
 */
using System;
using System.Text;

namespace SkyscraperClientHost
{
    class ExceptionMessageUtility
    {
        public static string FullMessage(Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            sb = fullMessage(sb, ex);
            return sb.ToString();
        }

        private static StringBuilder fullMessage(StringBuilder sb, Exception ex)
        {
            // Recursion stops at the end of the chain; null input gives an empty string.
            if (ex == null)
            {
                return sb;
            }
            sb.AppendLine(ex.Message);
            return fullMessage(sb, ex.InnerException);
        }
    }
}
