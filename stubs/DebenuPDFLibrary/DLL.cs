// Stands in for the native PDF library's entry points (DebenuPDFLibraryDLL1211.dll / ...64DLL1211.dll)
// that ProxyDocManager's piece of PDFLibrary forwards to.
using System.Threading;

namespace DebenuPDFLibraryDLL1211
{
	internal class DLL
	{
		private static int _last_instance_id;

		public DLL(string file_name)
		{
		}

		public int CreateLibrary()
		{
			return Interlocked.Increment(ref _last_instance_id);
		}

		// The stand-in never reports a key as valid.
		public int DebenuPDFLibraryUnlockKey(int instance_id, string license_key)
		{
			return 0;
		}

		public int DebenuPDFLibraryUnlocked(int instance_id)
		{
			return 0;
		}

		// The functions below are not offered by the stand-in; 0 is the library's failure result.
		public int DebenuPDFLibraryTransformFile(int instance_id, string input_file, string password,
			string output_file, int transform_type, int options)
		{
			return 0;
		}

		public int DebenuPDFLibraryUpdateAndFlattenFormField(int instance_id, int index)
		{
			return 0;
		}

		public int DebenuPDFLibraryUpdateAppearanceStream(int instance_id, int index)
		{
			return 0;
		}

		public int DebenuPDFLibraryUpdateTrueTypeSubsettedFont(int instance_id, string subset_chars)
		{
			return 0;
		}

		public int DebenuPDFLibraryUseKerning(int instance_id, int kern)
		{
			return 0;
		}

		public int DebenuPDFLibraryUseUnsafeContentStreams(int instance_id, int safety_level)
		{
			return 0;
		}
	}
}
