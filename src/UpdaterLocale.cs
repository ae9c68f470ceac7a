/*
 * Chooses the updater's window title and the names of its state and temp directories from two
 * brand flags, and picks Chinese or English text by a language flag; since all three flags return
 * false, every property takes its last branch and Chinese text.
 */
namespace CalmeNix
{
    internal static class UpdaterLocale
    {
        internal static bool IsFixBrand
        {
            get
            {
                return false;
            }
        }

        internal static bool IsCarBrand
        {
            get
            {
                return false;
            }
        }

        internal static bool IsEnglish
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The fix-brand flag is tested before the car-brand flag here and in both directory names,
        /// so the fix-brand values would win if both were true.
        /// </summary>
        internal static string UpdaterTitle
        {
            get
            {
                if (IsFixBrand)
                    return Text("极客非凡更新器", "GeekFix Updater");
                if (IsCarBrand)
                    return Text("GeekCar 更新器", "GeekCar Updater");
                return Text("LanveTia 更新器", "LanveTia Updater");
            }
        }

        internal static string StateDirectoryName
        {
            get
            {
                if (IsFixBrand)
                    return "GeekFix";
                if (IsCarBrand)
                    return "GeekCar";
                return "LanveTia";
            }
        }

        internal static string TempDirectoryName
        {
            get
            {
                if (IsFixBrand)
                    return "GeekFixUpdater";
                if (IsCarBrand)
                    return "GeekCarUpdater";
                // Unlike the state directory default, the default temp directory uses the
                // namespace name.
                return "CalmeNix";
            }
        }

        /// <summary>
        /// With IsEnglish false, Text("a", "b") returns "a".
        /// </summary>
        internal static string Text(string chineseText, string englishText)
        {
            return IsEnglish ? englishText : chineseText;
        }
    }
}
