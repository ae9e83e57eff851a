/*
 * Builds upload query-string fragments by appending to a caller's StringBuilder. Every helper
 * writes a parameter that starts with "&", so the builder is expected to already hold the start of
 * a query. Most helpers write nothing when their input is false or null.
 */
using System;
using System.Text;
using System.Web;
using MeldaRix.StorageCenter.Connector.Web.Shared.WebUtils;

namespace MeldaRix.StorageCenter.Connector.Web.Shared
{
    public static class ConnectorQueryStringUtils
    {
        /// <summary>
        /// An empty or null tool falls back to a different key, uploadtool=API, instead of tool=. A
        /// given tool is written as is, without URL encoding.
        /// </summary>
        public static void AppendTool(StringBuilder sb, string tool)
        {
            if (string.IsNullOrEmpty(tool))
            {
                sb.Append("&uploadtool=API");
                return;
            }

            sb.AppendFormat("&tool={0}", tool);
        }
        public static void AppendIsBatchLast(StringBuilder sb, string batchId, bool isBatchLast)
        {
            // The flag is written only for batch uploads; with a null batchId nothing is appended,
            // even when isBatchLast is true.
            if (batchId != null)
            {
                if (isBatchLast) 
                {
                    sb.Append("&isbatchlast=true");
                } 
                else 
                {
                    sb.Append("&isbatchlast=false");
                }
            }
        }
        public static void AppendOverwrite(StringBuilder sb, bool overwrite)
        {
            if (overwrite)
            {
                sb.Append("&overwrite=true");
            }
        }
        public static void AppendIsRaw(StringBuilder sb, bool isRaw)
        {
            if (isRaw)
            {
                sb.Append("&raw=1");
            }
        }
        public static void AppendDetails(StringBuilder sb, string details)
        {
            if (details != null) 
            {
                sb.Append("&details=" + HttpUtility.UrlEncode(details));
            }
        }
        public static void AppendTitle(StringBuilder sb, string title)
        {
            // A title made only of spaces is skipped. An empty details string, by contrast, still
            // writes "&details=".
            if (!IsNullOrWhiteSpace(title))
            {
                sb.Append("&title=" + HttpUtility.UrlEncode(title));
            }
        }
        private static bool IsNullOrWhiteSpace(string s)
        {
            return string.IsNullOrEmpty(s) || s.Trim().Length == 0;
        }
    }
}
