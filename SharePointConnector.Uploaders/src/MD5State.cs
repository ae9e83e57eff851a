/*
 * Holds an index, a byte offset, a state string and a tick timestamp, and converts them to and
 * from one pipe-separated string. ToString writes the four fields in the same order that
 * FromString reads them back.
 */
using System;

namespace SharePointConnector.Uploaders
{
    public class MD5State
    {
        public int Index { get; set; }
        public long ByteOffset { get; set; }
        public string State { get; set; }
        public long TimestampInTicks { get; set; }

        public static MD5State FromString(string serialized)
        {
            var values = serialized.Split('|');
            // Exactly four parts are required, so a State value that itself contains '|' yields
            // more parts and is rejected.
            if (values.Length != 4)
            {
                throw new ApplicationException("invalid serialized string!");
            }
            return new MD5State
            {
                Index = Convert.ToInt32(values[0]),
                ByteOffset = Convert.ToInt64(values[1]),
                State = values[2],
                TimestampInTicks = Convert.ToInt64(values[3])
            };
        }

        /// <summary>
        /// Declared without override, so it hides object.ToString only when called through an
        /// MD5State reference. Example: Index 2, ByteOffset 4096, State "x" and ticks 7 give
        /// "2|4096|x|7".
        /// </summary>
        public string ToString()
        {
            return $"{Index}|{ByteOffset}|{State}|{TimestampInTicks}";
        }
    }
}
