/*
 * Turns a double into an int numerator and denominator by multiplying by 10 until the value is
 * whole. The denominator is therefore a power of ten and the fraction is not reduced.
 */
using System;

namespace sellarel.nive.aviutlPluginPorts
{
    /// <summary>
    /// 浮動小数点数を分数に変換して取得できる構造体。
    /// （浮動小数点数は誤差が出てしまうため）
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
        /// コンストラクタ。
        /// </summary>
        /// <param name="value">このインスタンスに設定する浮動小数点数</param>
        public Fraction(double value)
        {
            // 負（マイナス）の場合はプラスに変更して計算し、最後に負に戻す
            bool isMinus = (value < 0.0);
            value = Math.Abs(value);

            long numerator;
            long denominator = 1;

            while (true)
            {
                // Trace for 1.5: the numerator is 1, so value becomes 15 and the denominator 10;
                // on the next pass the numerator 15 equals value, which gives 15/10.
                numerator = (long)value;

                if (numerator > int.MaxValue)
                {
                    // The integer part alone does not fit in an int, for example 3e9.
                    throw new ArgumentOutOfRangeException(
                        "value", value, "浮動小数点数値を分数値に変換できません。");
                }

                if (value == numerator)
                {
                    break;
                }

                value *= 10;

                // Once one more digit would overflow an int, the loop stops with the digits
                // gathered so far and drops the rest; numerator and denominator still come from
                // the same pass.
                if (value > int.MaxValue)
                {
                    break;
                }

                denominator *= 10;

                if (denominator > int.MaxValue)
                {
                    // This undoes the last multiplication so the denominator fits in an int,
                    // keeping it matched with the numerator taken before it.
                    denominator /= 10;
                    break;
                }
            }

            // 負の場合は戻す
            // 割られる数（分子）が先
            Numerator = (int)((isMinus) ? -numerator : numerator);
            Denominator = (int)denominator;
        }
    }
}
