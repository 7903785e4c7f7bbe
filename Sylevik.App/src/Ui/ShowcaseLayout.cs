using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui {
/// <summary>
/// The one-column showcase arrangement: heading, paywall, chip, family switch or name,
/// checks, plan cards (side by side, or stacked rows on a narrow width), offer note, pay
/// button, notes, legal line, receipt, trust row and sign-in tail. Gaps are layout px scaled
/// through the caller's scaler; measured heights are already device px.
/// </summary>
internal static class ShowcaseLayout {
  public const int Pad = 24;            // showcase top inset
  public const int PaywallGap = 8;
  public const int ChipGap = 12;
  public const int ChipHeight = 24;
  public const int HeadingGap = 32;
  public const int FamilyHeight = 44;
  public const int FamilyWidth = 312;
  public const int FamilyGap = 12;
  public const int NameHeight = 20;
  public const int NameGap = 8;
  public const int ChecksGap = 24;
  public const int CardGap = 12;
  public const int RowGap = 8;
  public const int PayGap = 24;
  public const int OfferNoteGap = 8;
  public const int NoteGap = 12;
  public const int AbandonedHeight = 20;
  public const int FineGap = 16;
  public const int ReceiptGap = 4;
  public const int TrustGap = 12;
  public const int SignInGap = 8;
  public const int SignInHeight = 20;
  public const int StatusHeight = 18;
  public const int LineHeight = 16;
  public const int TrustOneLine = 16;      // the assumed trust row height
  public const int RowsTopPad = 8;
  public const int RowsHeadingGap = 16;
  public const int RowsFamilyHeight = 40;
  public const int RowsFamilyGap = 8;
  public const int RowsChecksGap = 12;
  public const int RowsPayGap = 16;
  public const int PageHeight = 458;

  internal static int TopPad(bool rows) { return rows ? RowsTopPad : Pad; }

  /// <summary>Whether the plan cards stack as rows: the width is narrower than 640 scaled px.</summary>
  internal static bool UsesRows(int width, Func<int, int> s) { return width < s(640); }

  /// <summary>Lays the showcase out from the top down and returns every block's rect.</summary>
  internal static Result Compute(Input input, Func<int, int> s) {
    Result result = new Result();
    int left = input.Left;
    int width = Math.Max(0, input.Width);
    bool rows = UsesRows(width, s);
    // Gaps are summed unscaled and passed through s once in top(). Measured heights are added as
    // they are.
    int gaps = 0;                 // layout px, scaled on use
    int measured = input.Top;     // device px of the measured blocks
    Func<int> top = () => measured + s(gaps);
    Func<int, int, Rectangle> centred = (w, h) => new Rectangle(left + (width - w) / 2, top(), w, h);

    result.Heading = new Rectangle(left, top(), width, input.HeadingHeight);
    measured += input.HeadingHeight;
    if (input.PaywallHeight > 0) {
      gaps += PaywallGap;
      result.Paywall = new Rectangle(left, top(), width, input.PaywallHeight);
      measured += input.PaywallHeight;
    }
    if (input.ChipWidth > 0) {
      gaps += ChipGap;
      result.Chip = centred(Math.Min(input.ChipWidth, width), s(ChipHeight));
      // The chip height is passed through s, so it is counted in gaps rather than measured.
      gaps += ChipHeight;
    }
    // Without cards the layout ends after the chip. Bottom sits there, every later rect stays
    // empty and Rows stays false.
    if (input.CardCount <= 0) {
      result.Bottom = top();
      return result;
    }

    gaps += rows ? RowsHeadingGap : HeadingGap;
    // The switch needs at least two families. The name line shows only otherwise, so the two never
    // both appear.
    if (input.Families >= 2) {
      int familyHeight = rows ? RowsFamilyHeight : FamilyHeight;
      result.Family = centred(Math.Min(width, s(FamilyWidth)), s(familyHeight));
      gaps += familyHeight + (rows ? RowsFamilyGap : FamilyGap);
    } else if (input.NameShown) {
      result.Name = new Rectangle(left, top(), width, s(NameHeight));
      gaps += NameHeight + NameGap;
    }
    if (input.ChecksHeight > 0) {
      result.Checks = new Rectangle(left, top(), width, input.ChecksHeight);
      measured += input.ChecksHeight;
      gaps += rows ? RowsChecksGap : ChecksGap;
    }

    result.Rows = rows;
    result.Cards = new Rectangle[input.CardCount];
    if (!result.Rows) {
      int cardsTop = top();
      int gap = s(CardGap);
      // Example with s as identity: width 601 and 3 cards give cards 192 wide at x 0, 204 and 408,
      // and the last card is 193.
      int cardWidth = (width - s(CardGap * (input.CardCount - 1))) / input.CardCount;
      for (int i = 0; i < input.CardCount; i++) {
        int x = left + i * (cardWidth + gap);
        int w = i == input.CardCount - 1 ? left + width - x : cardWidth;   // last card takes the rest
        result.Cards[i] = new Rectangle(x, cardsTop, w, s(122));
      }
      // The card height of 122 is counted in gaps because it is passed through s.
      gaps += 122;
    } else {
      for (int i = 0; i < input.CardCount; i++) {
        // RowGap goes only between rows, never before the first.
        if (i > 0) gaps += RowGap;
        result.Cards[i] = new Rectangle(left, top(), width, s(56));
        gaps += 56;
      }
    }
    // This is the bottom of the last card, before the pay gap.
    result.CardsBottom = top();

    gaps += rows ? RowsPayGap : PayGap;
    if (input.OfferNoteHeight > 0) {
      result.OfferNote = new Rectangle(left, top(), width, input.OfferNoteHeight);
      measured += input.OfferNoteHeight;
      gaps += OfferNoteGap;
    }
    // The pay button reuses the family switch width and height.
    result.Pay = centred(Math.Min(width, s(FamilyWidth)), s(FamilyHeight));
    gaps += FamilyHeight;
    if (input.Abandoned) {
      gaps += NoteGap;
      result.Abandoned = new Rectangle(left, top(), width, s(AbandonedHeight));
      gaps += AbandonedHeight;
    }
    if (input.FlashHeight > 0) {
      gaps += NoteGap;
      result.Flash = new Rectangle(left, top(), width, input.FlashHeight);
      measured += input.FlashHeight;
    }
    if (input.PlanChangeHeight > 0) {
      gaps += NoteGap;
      result.PlanChange = new Rectangle(left, top(), width, input.PlanChangeHeight);
      measured += input.PlanChangeHeight;
    }
    gaps += FineGap;
    result.Legal = new Rectangle(left, top(), width, input.LegalHeight);
    measured += input.LegalHeight;
    if (input.ReceiptHeight > 0) {
      gaps += ReceiptGap;
      result.Receipt = new Rectangle(left, top(), width, input.ReceiptHeight);
      measured += input.ReceiptHeight;
    }
    gaps += TrustGap;
    result.Trust = new Rectangle(left, top(), width, input.TrustHeight);
    measured += input.TrustHeight;
    if (input.SignIn) {
      gaps += SignInGap;
      result.SignIn = new Rectangle(left, top(), width, s(SignInHeight));
      gaps += SignInHeight;
    }
    result.Bottom = top();
    return result;
  }

  /// <summary>The top that centres a block in the page with more space below; when the block
  /// does not fit, the top pad.</summary>
  internal static int CenteredTop(int pageHeight, int blockHeight, int pad) {
    int available = pageHeight - pad * 2;   // the host content box at pad insets
    int extra = available - blockHeight;   // negative when the block overflows the box
    // An exact fit or an overflow returns the pad.
    if (extra <= 0) return pad;
    // 40% of the spare height goes above. Example: page 458, pad 24 and block 300 give extra 110
    // and top 68.
    return pad + (int)Math.Round(extra * .4);
  }

  internal sealed class Input {
    public int Left;
    public int Width;
    public int Top;
    public int HeadingHeight;
    public int PaywallHeight;
    public int ChipWidth;
    public int Families;
    public bool NameShown;
    public int ChecksHeight;
    public int CardCount;
    public int OfferNoteHeight;
    public bool Abandoned;
    public int FlashHeight;
    public int PlanChangeHeight;
    public int LegalHeight;
    public int ReceiptHeight;
    public int TrustHeight;
    public bool SignIn;
  }

  internal sealed class Result {
    public Rectangle Heading;
    public Rectangle Paywall;
    public Rectangle Chip;
    public Rectangle Family;
    public Rectangle Name;
    public Rectangle Checks;
    public bool Rows;
    public int CardsBottom;
    public Rectangle OfferNote;
    public Rectangle Pay;
    public Rectangle Abandoned;
    public Rectangle Flash;
    public Rectangle PlanChange;
    public Rectangle Legal;
    public Rectangle Receipt;
    public Rectangle Trust;
    public Rectangle SignIn;
    public int Bottom;
    public Rectangle[] Cards = new Rectangle[0];
  }
}
}
