// Stands in for the rest of the PDF library's .NET wrapper class (ProxyDocManager holds one piece of it).
// Text, page counts and merging hand on to PdfPig; page images to PDFtoImage (PDFium); TIFF to LibTiff.Net.
// As in the library, an int result of 0 means failure (or no handle); non-zero means success or a handle.
using System;
using System.Collections.Generic;
using System.IO;
using BitMiracle.LibTiff.Classic;
using PDFtoImage;
using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Writer;

namespace DebenuPDFLibraryDLL1211
{
	public partial class PDFLibrary
	{
		private class OpenFile
		{
			public byte[] data;
			public string password;
			public PdfDocument document;
		}

		private DLL dll;
		private int instanceID;
		private int _last_handle;
		private OpenFile _loaded;
		private Dictionary<int, OpenFile> _da_files = new Dictionary<int, OpenFile>();
		private Dictionary<string, List<string>> _file_lists = new Dictionary<string, List<string>>();

		public PDFLibrary(string DLLFileName)
		{
			dll = new DLL(DLLFileName);
			instanceID = dll.CreateLibrary();
		}

		public int ReleaseLibrary()
		{
			foreach (OpenFile file in _da_files.Values)
			{
				file.document.Dispose();
			}
			_da_files.Clear();
			_file_lists.Clear();
			if (_loaded != null)
			{
				_loaded.document.Dispose();
				_loaded = null;
			}
			return 1;
		}

		private static OpenFile Open(string file_name, string password)
		{
			OpenFile file = new OpenFile();
			file.data = File.ReadAllBytes(file_name);
			file.password = string.IsNullOrEmpty(password) ? null : password;
			file.document = PdfDocument.Open(file.data, new ParsingOptions { Password = file.password });
			return file;
		}

		// Direct access: the file is opened on its own, under a new handle.
		public int DAOpenFileReadOnly(string InputFileName, string Password)
		{
			try
			{
				_da_files[++_last_handle] = Open(InputFileName, Password);
				return _last_handle;
			}
			catch
			{
				return 0;
			}
		}

		public int DACloseFile(int FileHandle)
		{
			OpenFile file;
			if (!_da_files.TryGetValue(FileHandle, out file))
			{
				return 0;
			}
			file.document.Dispose();
			_da_files.Remove(FileHandle);
			return 1;
		}

		public int DAGetPageCount(int FileHandle)
		{
			OpenFile file;
			return _da_files.TryGetValue(FileHandle, out file) ? file.document.NumberOfPages : 0;
		}

		// A page reference here is the page number itself; 0 when the page does not exist.
		public int DAFindPage(int FileHandle, int Page)
		{
			return Page >= 1 && Page <= DAGetPageCount(FileHandle) ? Page : 0;
		}

		// The text comes in content order whatever the options ask.
		public string DAExtractPageText(int FileHandle, int PageRef, int Options)
		{
			if (DAFindPage(FileHandle, PageRef) == 0)
			{
				return "";
			}
			return ContentOrderTextExtractor.GetText(_da_files[FileHandle].document.GetPage(PageRef));
		}

		// Options 5 (PNG) is the only image format the stand-in writes; others answer 0.
		public int DARenderPageToFile(int FileHandle, int PageRef, int Options, int DPI, string FileName)
		{
			if (Options != 5 || DAFindPage(FileHandle, PageRef) == 0)
			{
				return 0;
			}
			OpenFile file = _da_files[FileHandle];
			try
			{
				Conversion.SavePng(FileName, file.data, file.password, PageRef - 1, new RenderOptions(Dpi: DPI));
				return 1;
			}
			catch
			{
				return 0;
			}
		}

		// PDFium does all rendering here: no renderer library is loaded, and none can be selected (0 is failure).
		public void SetDPLRFileName(string DPLRFileName)
		{
		}

		public int SelectRenderer(int RendererID)
		{
			return 0;
		}

		public int LoadFromFile(string FileName, string Password)
		{
			try
			{
				OpenFile file = Open(FileName, Password);
				if (_loaded != null)
				{
					_loaded.document.Dispose();
				}
				_loaded = file;
				return 1;
			}
			catch
			{
				return 0;
			}
		}

		public int PageCount()
		{
			return _loaded == null ? 0 : _loaded.document.NumberOfPages;
		}

		/// <summary>
		/// Renders the pages of the loaded document named by PageRanges ("1-N") into one TIFF, a
		/// page per directory. ImageType 1, black and white with CCITT G4 compression, is the only
		/// type the stand-in writes; Options is not read.
		/// </summary>
		public int RenderAsMultipageTIFFToFile(int DPI, string PageRanges, int ImageType, int Options, string FileName)
		{
			List<int> pages = new List<int>();
			try
			{
				string[] ends = PageRanges.Split('-');
				int last = int.Parse(ends[1]);
				for (int page = int.Parse(ends[0]); page <= last; page++)
				{
					pages.Add(page);
				}
			}
			catch
			{
				return 0;
			}
			if (ImageType != 1 || pages.Count == 0 || pages.Exists(p => p < 1 || p > PageCount()))
			{
				return 0;
			}

			try
			{
				using (Tiff tiff = Tiff.Open(FileName, "w"))
				{
					for (int i = 0; i < pages.Count; i++)
					{
						using (SKBitmap bitmap = Conversion.ToImage(_loaded.data, _loaded.password, pages[i] - 1,
							new RenderOptions(Dpi: DPI)))
						{
							WriteBlackAndWhitePage(tiff, bitmap, DPI, i, pages.Count);
						}
					}
				}
				return 1;
			}
			catch
			{
				return 0;
			}
		}

		private static void WriteBlackAndWhitePage(Tiff tiff, SKBitmap bitmap, int dpi, int index, int count)
		{
			int width = bitmap.Width;
			int height = bitmap.Height;
			tiff.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
			tiff.SetField(TiffTag.IMAGEWIDTH, width);
			tiff.SetField(TiffTag.IMAGELENGTH, height);
			tiff.SetField(TiffTag.BITSPERSAMPLE, 1);
			tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
			tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISWHITE);
			tiff.SetField(TiffTag.COMPRESSION, Compression.CCITTFAX4);
			tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
			tiff.SetField(TiffTag.ROWSPERSTRIP, height);
			tiff.SetField(TiffTag.XRESOLUTION, (double)dpi);
			tiff.SetField(TiffTag.YRESOLUTION, (double)dpi);
			tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
			tiff.SetField(TiffTag.PAGENUMBER, index, count);

			// A pixel darker than mid-grey is black (a set bit under MINISWHITE); the mean of the three
			// colour channels does not depend on their order.
			byte[] pixels = bitmap.Bytes;
			int step = bitmap.BytesPerPixel;
			byte[] row = new byte[(width + 7) / 8];
			for (int y = 0; y < height; y++)
			{
				Array.Clear(row, 0, row.Length);
				int offset = y * bitmap.RowBytes;
				for (int x = 0; x < width; x++, offset += step)
				{
					if (pixels[offset] + pixels[offset + 1] + pixels[offset + 2] < 3 * 128)
					{
						row[x >> 3] |= (byte)(0x80 >> (x & 7));
					}
				}
				tiff.WriteScanline(row, y);
			}
			tiff.WriteDirectory();
		}

		// Named file lists belong to this instance only.
		public int AddToFileList(string ListName, string FileName)
		{
			List<string> list;
			if (!_file_lists.TryGetValue(ListName, out list))
			{
				_file_lists[ListName] = list = new List<string>();
			}
			list.Add(FileName);
			return list.Count;
		}

		// Merges the list's files, in the order they were added, into one PDF.
		public int MergeFileList(string ListName, string OutputFileName)
		{
			List<string> list;
			if (!_file_lists.TryGetValue(ListName, out list) || list.Count == 0)
			{
				return 0;
			}
			try
			{
				File.WriteAllBytes(OutputFileName, PdfMerger.Merge(list.ToArray()));
				return 1;
			}
			catch
			{
				return 0;
			}
		}
	}
}
