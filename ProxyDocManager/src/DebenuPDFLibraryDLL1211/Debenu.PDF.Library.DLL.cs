/*
 * Each method forwards one call to the native library object `dll`, passing this instance's
 * `instanceID` ahead of the caller's arguments and returning its integer result unchanged. When
 * `dll` is null, every wrapper returns 0 without calling anything, so callers see 0 whether the
 * library is absent or the call itself returned 0.
 */
namespace DebenuPDFLibraryDLL1211
{
	public partial class PDFLibrary
	{
		public int TransformFile(string InputFileName, string Password, string OutputFileName, int TransformType, int Options)
		{
			if (dll == null)
			{
				return 0;
			}
			// The input path, password, output path, transform type and options are passed through
			// in the same order, and none of them is checked here.
			return dll.DebenuPDFLibraryTransformFile(instanceID, InputFileName, Password, OutputFileName, TransformType, Options);
		}

		public int UnlockKey(string LicenseKey)
		{
			if (dll == null)
			{
				return 0;
			}
			return dll.DebenuPDFLibraryUnlockKey(instanceID, LicenseKey);
		}

		public int Unlocked()
		{
			if (dll == null)
			{
				return 0;
			}
			return dll.DebenuPDFLibraryUnlocked(instanceID);
		}

		public int UpdateAndFlattenFormField(int Index)
		{
			if (dll == null)
			{
				return 0;
			}
			return dll.DebenuPDFLibraryUpdateAndFlattenFormField(instanceID, Index);
		}

		public int UpdateAppearanceStream(int Index)
		{
			if (dll == null)
			{
				return 0;
			}
			return dll.DebenuPDFLibraryUpdateAppearanceStream(instanceID, Index);
		}

		public int UpdateTrueTypeSubsettedFont(string SubsetChars)
		{
			if (dll == null)
			{
				return 0;
			}
			return dll.DebenuPDFLibraryUpdateTrueTypeSubsettedFont(instanceID, SubsetChars);
		}

		public int UseKerning(int Kern)
		{
			if (dll == null)
			{
				return 0;
			}
			return dll.DebenuPDFLibraryUseKerning(instanceID, Kern);
		}

		public int UseUnsafeContentStreams(int SafetyLevel)
		{
			if (dll == null)
			{
				return 0;
			}
			return dll.DebenuPDFLibraryUseUnsafeContentStreams(instanceID, SafetyLevel);
		}
	}
}
