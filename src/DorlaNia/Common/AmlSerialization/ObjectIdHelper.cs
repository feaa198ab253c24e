/*
 * Builds 15-character suffixes from a static counter. The counter starts at a random value, then
 * each later call steps digit 8 by one and carries upward.
 */
using System;

namespace DorlaNia.Common.AmlSerialization
{
    internal static class ObjectIdHelper
    {
        private static string characters = "-0123456789abcdefghijklmnopqrstuvwxyz";
        private static short[] counters = new short[15];
        private static int maxChars = 36;
        private static int maxDigits = 14;
        public static string NewSuffix()
        {
            if (ObjectIdHelper.counters[0] == 0)
            {
                int num = new Random().Next();
                int index = 0;
                while (num > 0)
                {
                    // Writes the random number in base 36, lowest digit first. For example, 37
                    // gives counters 1,1 and the suffix "00" followed by 13 "-".
                    ObjectIdHelper.counters[index] = (short)(num % ObjectIdHelper.maxChars);
                    num /= ObjectIdHelper.maxChars;
                    ++index;
                }
                // Keeps digit 0 nonzero, even for a random 0, so later calls take the increment
                // branch.
                if (ObjectIdHelper.counters[0] == (short)0)
                    ObjectIdHelper.counters[0] = (short)1;
            }
            else
                ObjectIdHelper.Increment(8);
            string str = "";
            for (int index = 0; index <= maxDigits; ++index)
                str += ObjectIdHelper.characters[(int)ObjectIdHelper.counters[index]].ToString();
            return str;
        }

        private static void Increment(int digit)
        {
            if (digit < 0 || digit > ObjectIdHelper.maxDigits)
                return;
            // A digit reaches 36, the last of the 37 characters, before it carries. A carry past
            // digit 14 is dropped.
            if ((int)ObjectIdHelper.counters[digit] < ObjectIdHelper.maxChars)
            {
                ++ObjectIdHelper.counters[digit];
            }
            else
            {
                ObjectIdHelper.counters[digit] = (short)0;
                ObjectIdHelper.Increment(digit + 1);
            }
        }
    }
}
