// Stands in for the SDK maker's wrapper library (TeighaWrapperLib, TeighaWrapperLib.SheetSets):
// bitmap saving, point cloud definitions and a sheet-set file in an XML format of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Teigha.Core;
using Teigha.TD;

namespace TeighaWrapperLib
{
    public static class BitmapConverter
    {
        /// <summary>Writes a DIB (header, palette, pixels) as a .bmp file.</summary>
        public static void SaveBitmapDataToFile(byte[] dib, string file) {
            int header = BitConverter.ToInt32(dib, 0), bits = BitConverter.ToInt16(dib, 14);
            int used = header >= 36 ? BitConverter.ToInt32(dib, 32) : 0;
            int palette = (used != 0 ? used : bits <= 8 ? 1 << bits : 0) * 4 + (header == 40 && BitConverter.ToInt32(dib, 16) == 3 ? 12 : 0);
            using (var writer = new BinaryWriter(File.Create(file))) {
                writer.Write((ushort) 0x4D42);
                writer.Write(14 + dib.Length);
                writer.Write(0);
                writer.Write(14 + header + palette);
                writer.Write(dib);
            }
        }
    }

    /// <summary>A point cloud definition (an entry of ACAD_POINTCLOUD_EX_DICT) by its handle.</summary>
    public class PointCloudWrapper
    {
        readonly OdDbObject _obj;

        public PointCloudWrapper(IntPtr handle) { _obj = (OdDbObject) OdRxObject.FromHandle(handle); }

        public string GetSourceFile() => _obj.A("source");
        public void SetSourceFile(string file) => _obj.S("source", file);
    }
}

namespace TeighaWrapperLib.SheetSets
{
    public class SheetSetManager
    {
        public SheetSetDatabase OpenDatabase(string file, bool load) => new SheetSetDatabase(file);
    }

    public class SheetSetDatabase
    {
        readonly string _file;
        readonly XDocument _doc;

        internal SheetSetDatabase(string file) { _file = file; _doc = XDocument.Load(file); }

        public SheetSet GetSheetSet() => new SheetSet(_doc.Root);
        public void Save() => _doc.Save(_file);
    }

    public class SheetSet
    {
        readonly XElement _e;
        internal SheetSet(XElement e) { _e = e; }
        public SheetSetEnumerator GetSheetSetEnumerator() => new SheetSetEnumerator(_e);
    }

    public class SheetSubset
    {
        readonly XElement _e;
        internal SheetSubset(XElement e) { _e = e; }
        public SheetSetEnumerator GetEnumerator() => new SheetSetEnumerator(_e);
    }

    /// <summary>The sheets and subsets directly under one element, in file order; null at the end.</summary>
    public class SheetSetEnumerator
    {
        readonly IEnumerator<XElement> _items;

        internal SheetSetEnumerator(XElement e) { _items = e.Elements().Where(x => x.Name == "sheet" || x.Name == "subset").GetEnumerator(); }

        public SheetComponent Next() => _items.MoveNext() ? new SheetComponent(_items.Current) : null;
    }

    public class SheetComponent
    {
        readonly XElement _e;
        internal SheetComponent(XElement e) { _e = e; }

        public bool IsSubSet() => _e.Name == "subset";
        public SheetSubset ToSubset() => new SheetSubset(_e);
        public Sheet ToSheet() => new Sheet(_e);
    }

    public class Sheet
    {
        readonly XElement _e;
        internal Sheet(XElement e) { _e = e; }

        public bool IsNull() => _e.Name != "sheet";
        public string GetSheetNumber() => (string) _e.Attribute("number");
        public SheetLayout GetLayout() => _e.Attribute("layout") == null ? null : new SheetLayout(_e);
    }

    public class SheetLayout
    {
        readonly XElement _e;
        internal SheetLayout(XElement e) { _e = e; }

        public string GetName() => (string) _e.Attribute("layout");
        public string GetFileName() => (string) _e.Attribute("file") ?? "";
        public void SetFileName(string file) => _e.SetAttributeValue("file", file);
    }
}
