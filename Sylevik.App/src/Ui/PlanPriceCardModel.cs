using System.Windows.Forms;

namespace Sylevik.App.Ui
{
/// <summary>
/// Модель карточки <b>одного плана целиком</b>: название, прейскурант, цена, итог, зачёркнутая цена,
/// подпись кнопки оплаты и её состояние
/// </summary>
internal sealed class PlanPriceCardModel
{
    public string Family;
    public string Title;
    /// <summary>Прейскурант в одну строку</summary>
    public string Facts;
    /// <summary>Цена числом, например «150 ₽»</summary>
    public string PriceFigure;
    public string Suffix;
    public string Total, Strike, PayLabel;
    /// <summary>
    /// Defaults to Gem, so a card set up without a glyph still has one.
    /// </summary>
    public LineIcons.Glyph Glyph = LineIcons.Glyph.Gem;
    public bool Hero;
    public bool Busy;
    /// <summary>Доступность кнопки оплаты — своя у каждой карточки</summary>
    public bool PayEnabled;
    /// <summary>Причина, по которой кнопка оплаты недоступна</summary>
    public string BlockedReason;
    public bool ReserveStrike;
}
}
