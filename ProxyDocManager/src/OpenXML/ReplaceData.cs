/*
 * Holds one pending substitution: a placeholder, its replacement text, and whether the text is
 * inserted as text (true by default).
 */
using DocumentFormat.OpenXml.Packaging;

namespace ProxyDocManager.OpenXML
{
	internal class ReplaceData
	{
		public Contracts.Data.FilePlaceHolder place_holder = null;
		public string text = "";
		public bool is_text = true;
	};
};
