using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    internal enum CapsuleTone
    {
        Brand,
        Warn,
    }

    internal enum DevicePlatform
    {
        // The name text decides the platform.
        Windows,
        Apple,
        Android,
        Tv,
        /// <summary>
        /// Other catches a name that none of the members above fits.
        /// </summary>
        Other,
    }

    internal enum DialogTitleAlign
    {
        // Centered lead, for short notices that keep the whole sheet centered
        Center,
        // Left-aligned section heading
        Left,
    }

    // Visual variant of a flat button.
    internal enum FlatButtonKind
    {
        // Brand fill + white text
        Primary,
        // Transparent, bold, same height as Primary
        Secondary,
        // Inset surface + 1px inset edge
        Tonal,
        // Inset surface without border
        Quiet,
        // Danger fill + white text
        Danger,
        // Pill-shaped
        Capsule,
        // Transparent + brand text/underline
        Link,
        // Transparent + brand text + 1px brand border
        Outline,
    }

    internal enum FriendsBind
    {
        /// <summary>
        /// Hidden comes first, so a default value shows nothing.
        /// </summary>
        Hidden,    // nothing to show
        Form,      // text inputs
        Done,      // bound
        Closed,    // dialog dismissed without binding
    }

    internal enum FriendsMode { Native, Fallback, Loading }

    internal enum G2MarkKind
    {
        None,      // no mark at all
        Circle,
        Platform,
        Logo,
        Telegram,
    }

    internal enum G2StepsLayout
    {
        // Vertical list
        List,
        // Centered items, their markers above text
        Row,
        // Equal columns with marker and label centered
        RowCentered,
    }

    internal enum GlyphTone
    {
        Brand,
        Success,
        Warn,
        Danger,
        Neutral,
        Surface,
        Container,
    }

    internal enum HeroNoticeTone { Info, Done, Warn }
    internal interface ITrayHost
    {
        void HideToTrayFromDialog();
    }
    /// <summary>Rectangles of the notice card's parts, used for paint and hit-test.</summary>
    internal struct NoticeLayout
    {
        public Rectangle Badge;
        public Rectangle Title;
        /// <summary>
        /// As a struct, default(NoticeLayout) has empty rectangles and a null Lines, so code that
        /// paints or hit-tests must check Lines before use.
        /// </summary>
        public Rectangle[] Lines;
        public Rectangle Action;
    }

    internal enum PillTone
    {
        Neutral,
        Accent,
        Success,
        Warn,
        Danger,
    }

    internal enum SectionColumn { Page, Wide }
    internal enum SectionRequestKind { Billing, Legal, Devices, Payments, Profile, Plans, Support, Auth, Telegram }
    internal enum SectionTitleMode
    {
        None,
        // Title row header at the page margin
        RowHeader,
        // Centered heading
        Centered,
    }
}
