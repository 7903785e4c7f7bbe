using System;
using System.Collections.Generic;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class QuestTests
    {
        [Fact]
        public void MarkupReadsIntoBoldAndAccentRuns()
        {
            QuestRich spans = QuestRich.Parse("Не меньше **трёх лайков** и ==год бесплатно==.");
            Assert.Equal(5, spans.Count);
            Assert.True(spans[1].Bold);
            Assert.Equal("трёх лайков", spans[1].Text);
            Assert.True(spans[3].Accent);
            Assert.False(spans[4].Bold || spans[4].Accent);
            Assert.Equal("Не меньше трёх лайков и год бесплатно.", QuestRich.Strip("Не меньше **трёх лайков** и ==год бесплатно==."));
            // A marker without a partner, or around nothing, is plain text.
            Assert.Equal("2 ** 3 = 8 ****", QuestRich.Strip("2 ** 3 = 8 ****"));
            Assert.Single(QuestRich.Parse("a ==b"));
        }

        [Fact]
        public void ReportIsCheckedBeforeItIsSent()
        {
            var fields = new List<QuestField>
            {
                new QuestField("url", QuestFieldKind.Url, "Ссылка", null, 30, true),
                new QuestField("comment", QuestFieldKind.Multiline, "Комментарий", null, 5, false),
            };
            var errors = QuestReport.Check(fields, new Dictionary<string, string> { { "comment", "" } });
            Assert.Equal(QuestReport.Required, errors["url"]);
            Assert.False(errors.ContainsKey("comment"));

            errors = QuestReport.Check(fields, new Dictionary<string, string> { { "url", "dzen.ru/a/1" }, { "comment", "слишком" } });
            Assert.Equal(QuestReport.BadUrl, errors["url"]);
            Assert.Equal(QuestReport.TooLong, errors["comment"]);
            Assert.Empty(QuestReport.Check(fields, new Dictionary<string, string> { { "url", "https://dzen.ru/a/1" } }));

            // The service's own sentence is shown as it is; a bare code gets a generic line.
            Assert.Equal("Нужна ссылка https://", QuestReport.ErrorText("Нужна ссылка https://"));
            Assert.Equal("Проверьте это поле", QuestReport.ErrorText("weird_code"));
        }

        [Fact]
        public void InviteCodeIsReadFromACodeOrALink()
        {
            Assert.Equal("K7MPQ2", InviteCodeInput.Parse(" k7mpq2 ").Code);
            Assert.Equal("K7MPQ2", InviteCodeInput.Parse("https://sylevik.example/r/K7MPQ2/").Code);
            Assert.True(InviteCodeInput.Parse("   ").IsEmpty);
            InviteCodeInput bad = InviteCodeInput.Parse("K7-MP");
            Assert.False(bad.IsEmpty);
            Assert.False(bad.IsValid);
            Assert.False(InviteCodeInput.Parse("K7").IsValid);
        }

        [Fact]
        public void ColoursAreUsedOnlyWhenTheyRead()
        {
            Assert.True(QuestContrast.Readable(0xFFFFFF, 0xE11D48));
            Assert.False(QuestContrast.Readable(0xFFFF00, 0xFFFFFF));
            // -1 is "no colour given" and never reads.
            Assert.False(QuestContrast.Readable(-1, 0xFFFFFF));
        }

        [Fact]
        public void ClicksAreCountedPerButton()
        {
            string clicks = null;
            Assert.Equal(1, QuestClickCounter.Bump(ref clicks, "quest_link"));
            Assert.Equal(1, QuestClickCounter.Bump(ref clicks, "referral_bind"));
            Assert.Equal(2, QuestClickCounter.Bump(ref clicks, "quest_link"));
            Assert.Equal("quest_link:2,referral_bind:1", clicks);
        }
    }
}
