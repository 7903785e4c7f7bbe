using System;
using System.Collections.Generic;
using System.Globalization;
using Sylevik.App.Content;
using Sylevik.App.Ui;

namespace Sylevik.App
{
    // Turns the visible feed into the notices screen's cards and groups, and writes a card's age.
    internal static class NoticeCards
    {
        // A card is new until its read mark is stored.
        internal static List<NoticeCard> FromFeed(List<ContentDoc> feed, ICollection<string> marks)
        {
            List<NoticeCard> cards = new List<NoticeCard>();
            if (feed == null) return cards;
            foreach (ContentDoc doc in feed)
            {
                if (doc == null) continue;
                bool read = marks != null && marks.Contains(ContentMarks.ReadKey(doc.MarkKey));
                cards.Add(new NoticeCard(doc, !read));
            }
            return cards;
        }

        // Unread then read, each in feed order (newest first).
        internal static NoticeGroups Order(List<NoticeCard> cards)
        {
            List<NoticeCard> fresh = new List<NoticeCard>();
            List<NoticeCard> read = new List<NoticeCard>();
            if (cards != null)
                foreach (NoticeCard card in cards)
                    (card.IsNew ? fresh : read).Add(card);
            return new NoticeGroups(fresh, read);
        }

        // "только что", "5 мин", "3 ч", "вчера", "4 дн."; a week and more gives the date. No
        // date (MinValue) gives an empty string.
        internal static string AgeText(DateTime createdUtc, DateTime nowLocal)
        {
            if (createdUtc == DateTime.MinValue) return string.Empty;
            DateTime created = createdUtc.Kind == DateTimeKind.Local ? createdUtc : createdUtc.ToLocalTime();
            TimeSpan age = nowLocal - created;
            // A card from the future (a clock set back) reads as just now.
            if (age < TimeSpan.FromMinutes(1)) return "только что";
            if (age < TimeSpan.FromHours(1)) return ((int)age.TotalMinutes).ToString(CultureInfo.InvariantCulture) + " мин";
            if (age < TimeSpan.FromHours(24) && created.Date == nowLocal.Date)
                return ((int)age.TotalHours).ToString(CultureInfo.InvariantCulture) + " ч";
            int days = (nowLocal.Date - created.Date).Days;
            if (days <= 1) return "вчера";
            if (days < 7) return days.ToString(CultureInfo.InvariantCulture) + " дн.";
            return NoticesForm.FormatDate(createdUtc.Kind == DateTimeKind.Local ? createdUtc.ToUniversalTime() : createdUtc);
        }
    }
}
