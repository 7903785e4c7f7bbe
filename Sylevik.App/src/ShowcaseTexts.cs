/*
 * Holds the fixed Russian strings and perk icons of the showcase plan picker, and builds the offer
 * chip text from an OfferInfo.
 */
using System;
using System.Globalization;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>
    /// Статические тексты витрины (rich-варианта выбора тарифа) — единый словарь для
    /// вёрстки и для проверочного режима.
    /// </summary>
    internal static class ShowcaseTexts
    {
        public const string PerMonth = "в месяц";
        public const string Creating = "Создаём платёж…";
        public const string Trust = "Оплата проходит на странице платёжного провайдера — приложение не видит и не хранит данные карты.";
        public const string ChipPersonal = "Ваша скидка";
        public const string ChipPublic = "Скидка";

        public static readonly string[] Perks = new string[]
        {
            "Скорость без ограничений",
            "Телефон — в той же подписке",
            "Банки и Госуслуги работают",
            "Работает там, где другие VPN — нет",
        };

        /// <summary>
        /// Holds four glyphs, just as Perks holds four texts, listed in the same order.
        /// </summary>
        internal static readonly Ui.LineIcons.Glyph[] PerkGlyphs = new Ui.LineIcons.Glyph[]
        {
            Ui.LineIcons.Glyph.Gauge,
            Ui.LineIcons.Glyph.Smartphone,
            Ui.LineIcons.Glyph.Landmark,
            Ui.LineIcons.Glyph.ShieldCheck,
        };

        public static string OfferChip(OfferInfo offer, DateTime nowLocal)
        {
            // No offer means no chip at all, and this returns null rather than an empty string.
            if (offer == null) return null;
            string text = offer.IsPublic ? ChipPublic : ChipPersonal;
            // The percentage is added only when it is positive; for example, a public offer at 20
            // percent with no end date gives «Скидка −20%».
            if (offer.DiscountPercent > 0) text += " −" + offer.DiscountPercent.ToString(CultureInfo.InvariantCulture) + "%";
            // The end date is converted from UTC to local time before formatting, and the current
            // local time is passed along to DayMonthText.
            if (offer.ValidUntilUtc.HasValue) text += " · до " + PaymentForm.DayMonthText(offer.ValidUntilUtc.Value.ToLocalTime(), nowLocal);
            return text;
        }
    }
}
