using System;
using System.Collections.Generic;
using Sylevik.App.Content;

namespace Sylevik.App
{
    // The copies of the legal documents kept in the program, shown while the server's current
    // version cannot be had.
    internal static class LegalTexts
    {
        internal static ContentDoc OfferDoc()
        {
            return Doc("l:legal_offer:0", "Оферта", new[]
            {
                "Этот документ — предложение заключить договор об оказании услуги Sylevik: защищённого подключения к интернету через серверы сервиса.",
                "Предмет",
                "Сервис даёт доступ к своим серверам на срок оплаченной подписки или пробного периода. Число устройств и условия тарифа указаны в разделе «Тарифы».",
                "Оплата и возврат",
                "Подписка оплачивается заранее за выбранный срок. Автопродление можно выключить в любой момент; оплаченный срок при этом сохраняется. Вопросы о возврате решает поддержка.",
                "Ограничения",
                "Сервис нельзя использовать для действий, нарушающих закон. За такое использование доступ может быть прекращён.",
                "Связь",
                "Вопросы по договору принимает поддержка — в разделе «Поддержка» программы или на сайте sylevik.example.",
            });
        }

        internal static ContentDoc PrivacyDoc()
        {
            return Doc("l:legal_privacy:0", "Политика конфиденциальности", new[]
            {
                "Sylevik не записывает, какие сайты вы открываете, и не хранит содержимое трафика.",
                "Какие данные мы храним",
                "E-mail аккаунта, если вы его указали; идентификатор устройства; сведения о подписке и платежах.",
                "Диагностика",
                "Если включены «Отчёты об ошибках», программа отправляет технические события без адресов сайтов и ключей подключения. Их можно выключить в настройках.",
                "Удаление",
                "Чтобы удалить аккаунт и связанные с ним данные, напишите в поддержку.",
            });
        }

        // The first line is the lead paragraph (the screen shows the title above it); after it
        // come pairs of lines: a heading, then its text.
        private static ContentDoc Doc(string id, string title, string[] lines)
        {
            List<ContentBlock> blocks = new List<ContentBlock>();
            for (int i = 0; i < lines.Length; i++)
            {
                bool heading = i % 2 == 1;
                blocks.Add(new ContentBlock
                {
                    Id = (heading ? "title#" : "text#") + i,
                    Kind = heading ? ContentBlockKind.Title : ContentBlockKind.Text,
                    Level = 2,
                    Text = lines[i],
                    Tone = "normal",
                });
            }
            return new ContentDoc { Id = id, Ver = 0, Title = title, CreatedAtUtc = DateTime.MinValue, Blocks = blocks };
        }
    }
}
