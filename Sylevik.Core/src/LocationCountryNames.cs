
/*
 * Maps lowercase two-letter country codes to Russian country names using one fixed, read-only
 * table. The table is read in three ways: Suggestions lists every name, NameOf turns a code into a
 * name, and CodeOf turns typed text into a code. Every lookup scans the rows in order and returns
 * the first match. No calls change the table, so the members can be called in any order.
 */
namespace Sylevik.Core
{
    /// <summary>
    /// Russian country names by code: the picker's autocomplete, recognising a typed country in
    /// a location request, and names of codes the catalog does not list.
    /// </summary>
    public static class LocationCountryNames
    {
        /// <summary>
        /// Each row is {code, name}. The code is compared with ordinal equality against normalized
        /// or folded input, so a new row needs a lowercase code. Suggestions returns names in row
        /// order, so the order of the rows is the order the picker shows.
        /// </summary>
        private static readonly string[,] Table =
        {
            { "au", "Австралия" },
            { "at", "Австрия" },
            { "az", "Азербайджан" },
            { "al", "Албания" },
            { "ar", "Аргентина" },
            { "am", "Армения" },
            { "by", "Беларусь" },
            { "be", "Бельгия" },
            { "bg", "Болгария" },
            { "ba", "Босния и Герцеговина" },
            { "br", "Бразилия" },
            { "gb", "Великобритания" },
            { "hu", "Венгрия" },
            { "vn", "Вьетнам" },
            { "de", "Германия" },
            { "hk", "Гонконг" },
            { "gr", "Греция" },
            { "ge", "Грузия" },
            { "dk", "Дания" },
            { "eg", "Египет" },
            { "il", "Израиль" },
            { "in", "Индия" },
            { "id", "Индонезия" },
            { "ie", "Ирландия" },
            { "is", "Исландия" },
            { "es", "Испания" },
            { "it", "Италия" },
            { "kz", "Казахстан" },
            { "ca", "Канада" },
            { "cy", "Кипр" },
            { "kg", "Киргизия" },
            { "cn", "Китай" },
            { "lv", "Латвия" },
            { "lt", "Литва" },
            { "lu", "Люксембург" },
            { "my", "Малайзия" },
            { "mx", "Мексика" },
            { "md", "Молдова" },
            { "mn", "Монголия" },
            { "nl", "Нидерланды" },
            { "nz", "Новая Зеландия" },
            { "no", "Норвегия" },
            { "ae", "ОАЭ" },
            { "pl", "Польша" },
            { "pt", "Португалия" },
            { "ru", "Россия" },
            { "ro", "Румыния" },
            { "us", "США" },
            { "sa", "Саудовская Аравия" },
            { "mk", "Северная Македония" },
            { "rs", "Сербия" },
            { "sg", "Сингапур" },
            { "sk", "Словакия" },
            { "si", "Словения" },
            { "tj", "Таджикистан" },
            { "th", "Таиланд" },
            { "tr", "Турция" },
            { "uz", "Узбекистан" },
            { "ua", "Украина" },
            { "ph", "Филиппины" },
            { "fi", "Финляндия" },
            { "fr", "Франция" },
            { "hr", "Хорватия" },
            { "me", "Черногория" },
            { "cz", "Чехия" },
            { "cl", "Чили" },
            { "ch", "Швейцария" },
            { "se", "Швеция" },
            { "ee", "Эстония" },
            { "za", "ЮАР" },
            { "kr", "Южная Корея" },
            { "jp", "Япония" },
        };

        /// <summary>Every name, in alphabetical order.</summary>
        public static string[] Suggestions
        {
            get
            {
                // A new array is built on every read, so a caller that changes it leaves the table
                // as it was.
                string[] names = new string[Table.GetLength(0)];
                for (int i = 0; i < names.Length; i++)
                {
                    names[i] = Table[i, 1];
                }
                return names;
            }
        }

        /// <summary>The name of a code, or null when the table lacks it.</summary>
        public static string NameOf(string code)
        {
            // When NormalizeCode yields null, the loop condition fails before the first row and
            // the method returns null.
            string wanted = ServerLocations.NormalizeCode(code);
            for (int i = 0; wanted != null && i < Table.GetLength(0); i++)
            {
                // Plain string equality, so the normalized code must match the table's spelling
                // exactly.
                if (Table[i, 0] == wanted)
                {
                    return Table[i, 1];
                }
            }
            return null;
        }

        /// <summary>
        /// The code of a typed country: its name in any letter case (ё read as е) or the code
        /// itself. Null when not recognised.
        /// </summary>
        public static string CodeOf(string text)
        {
            // Fold turns null into an empty string, so null, empty or whitespace-only input
            // returns null here.
            string typed = Fold(text);
            if (typed.Length == 0)
            {
                return null;
            }
            for (int i = 0; i < Table.GetLength(0); i++)
            {
                // Names are folded on both sides, while the code column is compared with the
                // folded text as it stands. For example, " ЧЕХИЯ " folds to "чехия", which matches
                // the folded "Чехия", and "RU" folds to "ru", which matches that code.
                if (Fold(Table[i, 1]) == typed || Table[i, 0] == typed)
                {
                    return Table[i, 0];
                }
            }
            return null;
        }

        private static string Fold(string text)
        {
            // Lowercasing runs before the replacement, so an uppercase Ё first becomes ё and then
            // е.
            return (text ?? string.Empty).Trim().ToLowerInvariant().Replace('ё', 'е');
        }
    }
}
