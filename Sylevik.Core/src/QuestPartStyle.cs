using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// How one part of a quest (title, intro, task, reward) is drawn:
    /// <c>{"color","bg","accent":"#RRGGBB","size":"sm|md|lg|xl","weight":"normal|medium|bold","align":"left|center","scale":1.2}</c>.
    /// A colour of -1 was not given; 0 is black.
    /// </summary>
    public sealed class QuestPartStyle
    {
        public QuestPartStyle()
        {
            Color = -1;
            Bg = -1;
            Accent = -1;
        }

        public int Color { get; private set; }
        public int Bg { get; private set; }
        public int Accent { get; private set; }
        public QuestTextSize Size { get; private set; }
        public QuestWeight Weight { get; private set; }
        public QuestAlign Align { get; private set; }

        /// <summary>A factor on the font size; 0 keeps the size.</summary>
        public double Scale { get; private set; }

        /// <summary>Nothing was given, so the part is drawn as the program draws it.</summary>
        public bool IsEmpty
        {
            get
            {
                return Color == -1 && Bg == -1 && Accent == -1 && Size == QuestTextSize.None
                    && Weight == QuestWeight.None && Align == QuestAlign.None && Scale <= 0;
            }
        }

        internal static QuestPartStyle From(Dictionary<string, object> obj)
        {
            QuestPartStyle style = new QuestPartStyle();
            if (obj == null) return style;
            style.Color = QuestContrast.ParseColor(Json.GetString(obj, "color"));
            style.Bg = QuestContrast.ParseColor(Json.GetString(obj, "bg"));
            style.Accent = QuestContrast.ParseColor(Json.GetString(obj, "accent"));
            switch (Json.GetString(obj, "size"))
            {
                case "sm": style.Size = QuestTextSize.Sm; break;
                case "md": style.Size = QuestTextSize.Md; break;
                case "lg": style.Size = QuestTextSize.Lg; break;
                case "xl": style.Size = QuestTextSize.Xl; break;
            }
            switch (Json.GetString(obj, "weight"))
            {
                case "normal": style.Weight = QuestWeight.Normal; break;
                case "medium": style.Weight = QuestWeight.Medium; break;
                case "bold": style.Weight = QuestWeight.Bold; break;
            }
            switch (Json.GetString(obj, "align"))
            {
                case "left": style.Align = QuestAlign.Left; break;
                case "center": style.Align = QuestAlign.Center; break;
            }
            object scale;
            // Only a sensible factor is taken; anything else keeps the program's size.
            if (obj.TryGetValue("scale", out scale) && scale is double && (double)scale >= 0.5 && (double)scale <= 3.0)
                style.Scale = (double)scale;
            return style;
        }
    }
}
