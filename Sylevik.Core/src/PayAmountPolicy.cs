using System.Globalization;
using System.Text;

namespace Sylevik.Core
{
    public static class PayAmountPolicy
    {
        public static PayAmountVerdict Compare(int shownRub, int? serverRub)
        {
            // A missing server amount counts as matching the shown one.
            if (serverRub == null || serverRub.Value == shownRub) return PayAmountVerdict.Same;
            return serverRub.Value >= shownRub ? PayAmountVerdict.Higher : PayAmountVerdict.Lower;
        }

        public static string DiscountText(int serverRub, int shownRub)
        {
            return "Скидка применена: " + Rub(serverRub) + " вместо " + Rub(shownRub);
        }

        /// <summary>
        /// Log line for a server amount lower than the shown one.
        /// </summary>
        public static string LowerLogLine(int shownRub, int serverRub)
        {
            return "pay_price_lower shown=" + shownRub.ToString(CultureInfo.InvariantCulture)
                + " server=" + serverRub.ToString(CultureInfo.InvariantCulture)
                + " auto=1";
        }

        public static string Rub(int value)
        {
            // Widening to long before Abs keeps int.MinValue from overflowing. The sign is added
            // back later as U+2212.
            var digits = System.Math.Abs((long)value).ToString(CultureInfo.InvariantCulture);
            var builder = new StringBuilder(digits.Length + 6);
            for (int i = 0; i < digits.Length; i++)
            {
                // A no-break space goes before every group of three digits counted from the right,
                // so 1234567 gives "1 234 567 ₽".
                if (i > 0 && (digits.Length - i) % 3 == 0)
                    builder.Append('\u00A0');
                builder.Append(digits[i]);
            }
            if (value < 0) builder.Insert(0, '−');
            return builder.Append('\u00A0').Append('₽').ToString();
        }
    }
}
