using System.Globalization;

namespace NetTools
{
	/// <summary>
	/// The language of the user interface, from the current UI culture.
	/// </summary>
	public class Tools
	{
		public static bool IsLangKorean() { return IsLang("ko"); }
		public static bool IsLangJapanese() { return IsLang("ja"); }
		public static bool IsLangChinese() { return IsLang("zh"); }

		static bool IsLang(string language)
		{
			return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == language;
		}
	}
}
