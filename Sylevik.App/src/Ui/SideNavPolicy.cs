using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Sylevik.Core;
using WinFormsApp = System.Windows.Forms.Application;

namespace Sylevik.App.Ui
{
    /// <summary>
    /// The pure decisions behind the shell sidebar, extracted so the tests never
    /// construct a form. The rail is 224 px wide, and narrows to 196 px while the
    /// client is narrower than 826 px.
    /// </summary>
    internal static class SideNavPolicy
    {
        internal const int Width = 224, NarrowWidth = 196, SectionWidth = 600, BrandHeight = 44;

        // The hover/selected pill insets 8 px from the rail, not 12: the rail already
        // carries 16 px of padding, so a second 12 px inset killed the promised gap
        // between neighbouring pills.
        internal const int PillInset = 8;

        internal const int IconLeft = 20, IconSize = 18, LabelLeft = 50, NarrowIconSize = 16, ChipHeight = 20;
        // Gap between the label and an inline plan chip.
        internal const int ChipPadH = 8, ChipGap = 8;

        // The brand mark is a primary bar, 3 px deep and 16 px tall.
        internal const int MarkWidth = 3, MarkHeight = 16, PillRadius = 10;
        internal const int AvatarSize = 26;
        // Promo inset: the rail's left pad plus its nav-item pad, so the .promo pill
        // and a nav label share one left column instead of the pill sitting
        // visibly left of the colour bar above it.
        internal const int PromoInset = 12, PromoGap = 8;

        // .upd-badge is height 36 with a 4px top margin, so the whole block is 40.
        internal const int UpdateBadgeHeight = 36, UpdateBadgeGap = 4, UpdateBadgeBlock = 40;

        // .nav-dot {width:8px;height:8px}.
        internal const int DotSize = 8;

        internal static bool NarrowFor(int clientWidth)
        {
            // The cut-off is strict: a client exactly 826 px wide gets the regular 224 px rail.
            return clientWidth < 826;
        }

        internal static int WidthFor(int clientWidth)
        {
            return NarrowFor(clientWidth) ? NarrowWidth : Width;
        }

        internal static int IconSizeFor(bool narrow)
        {
            return narrow ? NarrowIconSize : IconSize;
        }

        internal static int LabelLeftFor(bool narrow)
        {
            // Regular gives 20 + 18 + 12 = 50, which matches LabelLeft. Narrow gives 20 + 16 + 12
            // = 48.
            return IconLeft + IconSizeFor(narrow) + PromoInset;
        }

        internal static int LabelRoom(bool narrow, bool support)
        {
            // Regular without support: 224 - 1 - 16 - 42 - 12 = 153. With support: 137. Narrow:
            // 127, or 111 with support.
            return (narrow ? NarrowWidth : Width) - 1 - 16
                - (LabelLeftFor(narrow) - PillInset) - (support ? 16 + PromoInset : PromoInset);
        }

        /// <summary>The rail chip's label, or null when it must not show. The plans
        /// surface says the price outright, so a teal «Подключить» beside it reads as
        /// a second, lesser thing.</summary>
        internal static string PlansChipFor(PlanStripKind? kind)
        {
            return PlansChipFor(kind, false);
        }

        /// <summary>The same chip with one refinement: when the centre already carries
        /// the plan message, the rail shows no chip, so nothing duplicates the line.</summary>
        internal static string PlansChipFor(PlanStripKind? kind, bool centreSays)
        {
            // No plan kind, or the centre already carrying the message, always means no chip.
            // Kinds not listed below also get none.
            if (!kind.HasValue || centreSays) return null;
            switch (kind.Value)
            {
                case PlanStripKind.A3:
                case PlanStripKind.E1:
                    return "Продлить";
                case PlanStripKind.T3:
                case PlanStripKind.E2:
                case PlanStripKind.E3:
                case PlanStripKind.X2:
                    return "Купить";
                case PlanStripKind.X1:
                    return "Докупить";
                default:
                    return null;
            }
        }

        /// <summary>Whether the plans surface is carrying the message right here: the
        /// plans section itself, or the profile section in the expiry window, where the
        /// row above the rail already reads «Оплачен до …».</summary>
        internal static bool CentreSaysPlan(string current, PlanStripKind? kind)
        {
            // A null or empty section counts as the plans surface, so no rail chip is shown.
            if (string.IsNullOrEmpty(current) || string.Equals(current, "plans", StringComparison.Ordinal)) return true;
            if (!string.Equals(current, "profile", StringComparison.Ordinal)) return false;
            // The profile section suppresses the chip only for the E1, E2 and E3 kinds.
            return kind == PlanStripKind.E1 || kind == PlanStripKind.E2 || kind == PlanStripKind.E3;
        }

        /// <summary>The red dot beside the Quest label: earned or claimable achievements
        /// the customer has not looked at since. A seen revision equal to the current
        /// one means "no", so the dot appears once per change, never once per refresh.
        /// Hidden entirely while the tab is not visible.</summary>
        internal static bool QuestDot(bool tabVisible, QuestBadgeKind badge, int rev, int seenRev)
        {
            return tabVisible && badge != QuestBadgeKind.None && rev != seenRev;
        }

        /// <summary>The chip shows only when it fits beside the label. The same gap
        /// governs both sides so "fits" and "placed" never disagree.</summary>
        internal static bool ChipFits(int labelRoom, int labelWidth, int chipWidth, int gap)
        {
            // A chip width of zero or less never fits. The comparison is inclusive: room 153,
            // label 100, gap 8 and chip 45 fit exactly.
            return chipWidth > 0 && labelWidth + gap + chipWidth <= labelRoom;
        }

        // The rail's composition is pure, so the tests never build a form.

        internal static List<SideNavItem> MainItems(bool telegram)
        {
            // List order is layout order. Home is always first, and Telegram appears only when the
            // flag is set.
            List<SideNavItem> items = new List<SideNavItem> { SideNavItem.Home };
            if (telegram) items.Add(SideNavItem.Telegram);
            items.Add(SideNavItem.Plans);
            items.Add(SideNavItem.AddDevice);
            items.Add(SideNavItem.Support);
            return items;
        }

        /// <summary>
        /// Settings and Account are always present. SignIn is appended last, and only in the
        /// ProfileAndSignIn mode.
        /// </summary>
        internal static List<SideNavItem> FooterItems(bool quest, bool site, SideNavAccountMode account)
        {
            List<SideNavItem> items = new List<SideNavItem>();
            if (quest) items.Add(SideNavItem.Quest);
            if (site) items.Add(SideNavItem.Site);
            items.Add(SideNavItem.Settings);
            items.Add(SideNavItem.Account);
            if (account == SideNavAccountMode.ProfileAndSignIn) items.Add(SideNavItem.SignIn);
            return items;
        }

        internal static SideNavAccountMode AccountModeFor(string email, bool signedOutBarrier, bool hasSession)
        {
            // An email made only of whitespace counts as no email.
            if (!string.IsNullOrEmpty(email) && email.Trim().Length > 0) return SideNavAccountMode.Email;
            // The signed-out barrier outranks an existing session and forces SignIn.
            if (!signedOutBarrier && hasSession) return SideNavAccountMode.Profile;
            return SideNavAccountMode.SignIn;
        }

        /// <summary>The extra «Войти» row is the customer's way into /welcome while the
        /// shell shows a different page with its chip untouched.</summary>
        internal static bool OffersSignIn(PlanStripKind? kind, bool trialOffered, bool paywallBlocked)
        {
            if (!kind.HasValue) return false;
            switch (kind.Value)
            {
                case PlanStripKind.N0:
                    // For N0 the row shows when no trial is offered, or when the paywall blocks
                    // even though one is.
                    return !trialOffered || paywallBlocked;
                case PlanStripKind.E1:
                case PlanStripKind.E2:
                case PlanStripKind.E3:
                    return true;
                default:
                    return false;
            }
        }

        // Every product section belongs to the rail item that leads to it; anything
        // else falls back to Home.
        internal static SideNavItem HighlightFor(string rootSection, bool signInRow)
        {
            switch (rootSection)
            {
                case "profile":
                case "devices":
                case "billing":
                case "payments":
                    return SideNavItem.Account;
                case "auth":
                    // "auth" falls back to Account when there is no sign-in row, so the highlight
                    // always lands on a row that exists.
                    return signInRow ? SideNavItem.SignIn : SideNavItem.Account;
                case "plans":
                    return SideNavItem.Plans;
                case "support":
                    return SideNavItem.Support;
                case "device2":
                case "phone":
                case "add_device":
                case "tv":
                case "pc":
                case "mac":
                    return SideNavItem.AddDevice;
                case "tg":
                    return SideNavItem.Telegram;
                case "quest":
                    return SideNavItem.Quest;
                case "site":
                    return SideNavItem.Site;
                case "settings":
                case "logs":
                case "legal":
                case "bypass":
                    return SideNavItem.Settings;
                default:
                    return SideNavItem.Home;
            }
        }

        /// <summary>Whether a section is the root a rail entry opens.</summary>
        internal static bool IsMenuRoot(string section)
        {
            switch (section)
            {
                case "profile":
                case "support":
                case "auth":
                case "site":
                case "plans":
                case "phone":
                case "quest":
                case "add_device":
                case "tv":
                case "pc":
                case "tg":
                case "mac":
                case "settings":
                    return true;
                default:
                    return false;
            }
        }

        internal static SideNavItem HighlightForStack(IList<string> stack, bool signInRow)
        {
            // A null or empty stack, or one made entirely of entries that SectionNav.IsRoute
            // accepts, highlights Home.
            if (stack == null || stack.Count == 0) return SideNavItem.Home;
            for (int i = stack.Count - 1; i >= 0; i--)
            {
                // Walks from the top of the stack down, so the most recent non-route section
                // decides the highlight.
                if (SectionNav.IsRoute(stack[i])) continue;
                return HighlightFor(stack[i], signInRow);
            }
            return SideNavItem.Home;
        }

        /// <summary>The section may never slide past its own width to make room for a
        /// rail: the rail shows beside it only when both fit.</summary>
        internal static bool ShowsBesideSection(int availableWidth, int sectionWidth, int sideWidth)
        {
            // The check is inclusive: a section and rail that together equal the available width
            // still show side by side.
            return sectionWidth + sideWidth <= availableWidth;
        }

        // What one rail row measures, so the placement below is pure arithmetic.
        internal struct Metrics
        {
            public int FirstTop, Step, ItemHeight, SecondLine, AccountHeight, DividerBlock, BottomPad, MinGroupGap;
        }

        // The roomy rail: home top 52, 36 px item heights on a 40 px pitch, account
        // block 44 px, divider block 17 px, bottom inset 12 px.
        internal static readonly Metrics Regular = new Metrics
        {
            FirstTop = 52, Step = 40, ItemHeight = 36, SecondLine = 16,
            AccountHeight = 44, DividerBlock = 17, BottomPad = 12, MinGroupGap = 16,
        };

        // The same rows, tighter: home top 48, 28 px items on a 30 px pitch, an
        // account block 32 px, a divider block 9 px, a 4 px bottom inset.
        internal static readonly Metrics Compact = new Metrics
        {
            FirstTop = 48, Step = 30, ItemHeight = 28, SecondLine = 12,
            AccountHeight = 32, DividerBlock = 9, BottomPad = 4, MinGroupGap = 8,
        };

        internal static int HeightOf(SideNavItem item, Metrics m, bool twoLines)
        {
            // The Account block has a fixed height and ignores twoLines.
            return item == SideNavItem.Account ? m.AccountHeight : m.ItemHeight + (twoLines ? m.SecondLine : 0);
        }

        /// <summary>Where each rail entry lands, in layout order (scroll first across
        /// the main items, the footer bottom-anchored). DividerTop is the clear
        /// divider line's y, or -1 when the footer has no clear divider.</summary>
        internal struct Placement
        {
            public Slot[] Slots;
            public int DividerTop;
            public bool Compact;
        }

        internal struct Slot { public SideNavItem Item; public int Top, Height; }

        /// <summary>A row listed in twoLines adds its second line. A null set means
        /// no row has one.</summary>
        internal static Placement Layout(int height, IList<SideNavItem> main,
            IList<SideNavItem> footer, ICollection<SideNavItem> twoLines)
        {
            return Layout(height, main, footer, twoLines, 0);
        }

        /// <summary>The regular tier is kept when it fits and, when a reserve is asked
        /// for, still leaves the group gap above the footer; otherwise the compact
        /// tier is used.</summary>
        internal static Placement Layout(int height, IList<SideNavItem> main,
            IList<SideNavItem> footer, ICollection<SideNavItem> twoLines, int reserveAboveFooter)
        {
            Placement regular = Place(height, main, footer, twoLines, Regular);
            // The regular tier must both end within the height and leave room for the reserve.
            // Otherwise the compact tier is used even if it overflows too.
            if (Bottom(regular, Regular) <= height && FitsReserve(regular, main, Regular, reserveAboveFooter))
                return regular;

            Placement compact = Place(height, main, footer, twoLines, Compact);
            // Place never sets this flag, so Compact is true only on this path.
            compact.Compact = true;
            return compact;
        }

        private static bool FitsReserve(Placement p, IList<SideNavItem> main, Metrics m, int reserve)
        {
            // A reserve of zero or less never forces the compact tier.
            if (reserve <= 0 || p.Slots == null) return true;
            int scrollBottom = m.FirstTop;
            int footerTop = int.MaxValue;
            for (int i = 0; i < p.Slots.Length; i++)
            {
                if (main.Contains(p.Slots[i].Item)) scrollBottom = Math.Max(scrollBottom, p.Slots[i].Top + p.Slots[i].Height);
                else footerTop = Math.Min(footerTop, p.Slots[i].Top);
            }
            // With no footer slots, any reserve passes.
            return footerTop == int.MaxValue || footerTop - reserve >= scrollBottom + m.MinGroupGap;
        }

        /// <summary>What a variant needs: the rows plus the group gap, then the footer
        /// bottom-anchored against the inset. Used to decide whether the grid should
        /// take the compact tier at all.</summary>
        internal static int NeededHeight(IList<SideNavItem> main, IList<SideNavItem> footer,
            ICollection<SideNavItem> twoLines, Metrics m)
        {
            int scroll = m.FirstTop;
            foreach (SideNavItem item in main)
                scroll += HeightOf(item, m, IsTwoLine(twoLines, item)) + (m.Step - m.ItemHeight);
            return scroll + m.MinGroupGap + FooterHeight(footer, twoLines, m) + m.BottomPad;
        }

        private static bool IsTwoLine(ICollection<SideNavItem> twoLines, SideNavItem item)
        {
            return twoLines != null && twoLines.Contains(item);
        }

        private static int FooterHeight(IList<SideNavItem> footer, ICollection<SideNavItem> twoLines, Metrics m)
        {
            int height = 0;
            foreach (SideNavItem item in footer)
            {
                // The divider block is counted before Settings, matching the order in which Place
                // inserts it.
                if (item == SideNavItem.Settings) height += m.DividerBlock;
                height += HeightOf(item, m, IsTwoLine(twoLines, item)) + (m.Step - m.ItemHeight);
            }
            return height;
        }

        private static Placement Place(int height, IList<SideNavItem> main, IList<SideNavItem> footer,
            ICollection<SideNavItem> twoLines, Metrics m)
        {
            List<Slot> slots = new List<Slot>(main.Count + footer.Count);
            int gap = m.Step - m.ItemHeight;
            int top = m.FirstTop;
            foreach (SideNavItem item in main)
            {
                int rowHeight = HeightOf(item, m, IsTwoLine(twoLines, item));
                slots.Add(new Slot { Item = item, Top = top, Height = rowHeight });
                top += rowHeight + gap;
            }
            // Removes the gap added after the last main row.
            int scrollBottom = top - gap;

            // FooterHeight includes one trailing gap, so adding it back makes the last footer row
            // end exactly at height - BottomPad. In the regular tier, with Settings and Account
            // and a height of 600: 600 - 12 - 105 + 4 = 487, and Account ends at 588. The clamp
            // keeps the footer at least MinGroupGap below the main rows, even if it then runs past
            // the height.
            int footerTop = Math.Max(height - m.BottomPad - FooterHeight(footer, twoLines, m) + gap,
                scrollBottom + m.MinGroupGap);
            int dividerTop = -1;
            top = footerTop;
            foreach (SideNavItem item in footer)
            {
                if (item == SideNavItem.Settings)
                {
                    // The divider line is centred in the divider block minus one gap: 6 px down in
                    // regular, 3 px in compact. It stays -1 when the footer has no Settings row.
                    dividerTop = top + (m.DividerBlock - gap) / 2;
                    top += m.DividerBlock;
                }
                int rowHeight = HeightOf(item, m, IsTwoLine(twoLines, item));
                slots.Add(new Slot { Item = item, Top = top, Height = rowHeight });
                top += rowHeight + gap;
            }
            return new Placement { Slots = slots.ToArray(), DividerTop = dividerTop };
        }

        internal static int Bottom(Placement p, Metrics m)
        {
            // An empty placement reports 0.
            if (p.Slots == null || p.Slots.Length == 0) return 0;
            Slot last = p.Slots[p.Slots.Length - 1];
            return last.Top + last.Height + m.BottomPad;
        }
    }
}
