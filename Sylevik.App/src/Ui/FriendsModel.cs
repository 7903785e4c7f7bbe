using Sylevik.Core;

namespace Sylevik.App.Ui {
    /// <summary>
    /// Всё, по чему рисуется блок «пригласи друга».
    /// </summary>
    internal sealed class FriendsModel {
        /// <summary>
        /// A new model starts in Loading mode.
        /// </summary>
        public FriendsMode Mode = FriendsMode.Loading;
        /// <summary>Подпись справа от шапки; <c>null</c> — заголовок и подпись
        /// одно и то же, и рисуется только он.</summary>
        public string Subtitle;
        public string Lead;
        /// <summary>Значение поля копирования.</summary>
        public string FieldText;
        /// <summary>Код приглашения; у него своя кнопка копирования, отдельно
        /// от <see cref="FieldText"/>.</summary>
        public string Code;
        /// <summary>
        /// The counters are nullable, so an absent value stays distinct from zero.
        /// </summary>
        public int? Invited;
        public int? Qualified;
        public int? DaysEarned;
        public int? InviterDays;
        public FriendsBind Bind;
        public bool Loading;
        public bool RefreshFailed;
        public string BindError;
        public string BindClosed;
        public bool BindBusy;
        /// <summary>
        /// The link and the code have separate copy buttons, so each keeps its own "copied" flag.
        /// </summary>
        public bool LinkCopied;
        public bool CodeCopied;
        /// <summary>Сообщение о неудачном копировании под блоком;
        /// <c>null</c> — ошибки нет.</summary>
        public string CopyError;

        /// <summary>Поле копирования — ссылка целиком: сообщение можно переслать как есть.</summary>
        public bool FieldIsLink = true;
    }
}
