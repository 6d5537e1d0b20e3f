/*
 * Adds a decimal extension that rounds money to two places and rounds positive midpoints upward.
 */
using KKMCommon.Models;
using System;

namespace KKMCommon
{
    public static class Helpers
    {
        public static decimal RoundMoney(this decimal value)
        {
            decimal result = Math.Round(value, 2);
            // Math.Round rounds to even by default, so 2.345 gives 2.34; the remaining 0.005 then
            // lifts it to 2.35.
            if (result < value && value - result >= 0.005M)
                result += 0.01M;
            return result;
        }
    }
}
