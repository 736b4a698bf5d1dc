using System.Collections.Generic;
using GemBox.Spreadsheet;

namespace ProxyDocManager.Managers
{
	/// <summary>
	/// Placeholder handling shared by the spreadsheet manager for header and footer sections.
	/// </summary>
	internal static class HelperMethods
	{
		/// <summary>
		/// The keys of every "[key]" in one header or footer section, in order.
		/// </summary>
		public static List<string> GetCellPlaceHolders(string content)
		{
			List<string> results = new List<string>();
			if (string.IsNullOrEmpty(content))
			{
				return results;
			}

			int p1 = content.IndexOf("[");
			while (p1 >= 0)
			{
				int p2 = content.IndexOf("]", p1);
				if (p2 < 0)
				{
					break;
				}

				results.Add(content.Substring(p1 + 1, p2 - p1 - 1));
				p1 = content.IndexOf("[", p2);
			}
			return results;
		}

		/// <summary>
		/// Replaces each "[key]" that has a value in every header and footer section of the sheet.
		/// </summary>
		public static void ReplaceHeaderFooterCellValue(ExcelWorksheet sheet, Dictionary<string, string> place_holders)
		{
			if (!sheet.HasHeadersFooters)
			{
				return;
			}

			var page = sheet.HeadersFooters.DefaultPage;
			foreach (var section in new[] { page.Header.LeftSection, page.Header.CenterSection, page.Header.RightSection,
				page.Footer.LeftSection, page.Footer.CenterSection, page.Footer.RightSection })
			{
				string content = section.Content;
				foreach (string key in GetCellPlaceHolders(content))
				{
					if (place_holders.ContainsKey(key))
					{
						content = content.Replace("[" + key + "]", place_holders[key]);
					}
				}
				section.Content = content;
			}
		}
	}
}
