/*
 * Holds a fraction as two ints. The double constructor multiplies the value by ten until it is
 * whole, dropping any remaining digits once either part would pass int.MaxValue.
 */
using System;

namespace sellarel.nive2.aviutlPluginPorts
{
    /// <summary>
    /// 分数構造体.
    /// </summary>
    [Serializable]
    public struct Fraction
    {
        /// <summary>
        /// 分子。
        /// </summary>
        public int Numerator;

        /// <summary>
        /// 分母。
        /// </summary>
        public int Denominator;

        /// <summary>
        /// 分数構造体を作成。
        /// 浮動小数点を最小の分数に変換します。
        /// </summary>
        /// <param name="value">分数に変換する値。</param>
        public Fraction(double value)
        {
            bool isMinus = (value < 0.0);
            value = Math.Abs(value);
            long numerator, denominator = 1;
            // Example: 0.25 gives numerator 0, which is not equal, so the value becomes 2.5 over
            // 10. Next, 2 is not equal, so the value becomes 25 over 100. Then 25 is equal, and
            // the result is 25/100, which is not reduced.
            while (true)
            {
                numerator = (long)value;
                if (numerator > int.MaxValue)
                {
                    // Only the integer part can trigger this, because later rounds stop before the
                    // numerator can overflow.
                    throw new ArgumentOutOfRangeException("value", value, "浮動小数点数値を分数値に変換できません。");
                }

                if (value == numerator) { break; }
                value *= 10;
                // The numerator from the previous round is kept, so the digits not yet shifted in
                // are truncated.
                if (value > int.MaxValue) { break; }
                denominator *= 10;
                if (denominator > int.MaxValue)
                {
                    // This undoes the last multiply so the denominator still fits in an int and
                    // stays matched to the numerator.
                    denominator /= 10;
                    break;
                }
            }

            Numerator = (int)(isMinus ? -numerator : numerator);
            Denominator = (int)denominator;
        }
    }
}
