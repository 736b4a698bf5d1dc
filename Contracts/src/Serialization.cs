/*
 * Writes and reads the product's contract types as a flat UTF-8 binary stream, and each reader
 * method takes fields in exactly the order the matching Write overload put them down. Nothing
 * marks field boundaries or types, so any change to order, width or null handling on one side must
 * be made on the other, or every later field is misread. A reference that may be null goes as a
 * bool flag, followed by the value only when the flag is true. Enums go as their int value.
 * Composite values call the smaller overloads, so for example an EmbeddedFileAttribute's EntityID
 * carries its own flag.
 */
using System;
using System.IO;
using System.Text;
using Contracts.Data;
using Teigha.Core;
using Teigha.TD;

namespace Contracts.Serialization
{
    /// <summary>
    /// Writes the product's types on the proxy's wire. A value that may be null goes as a bool
    /// (present) then its fields; strings that may be null likewise.
    /// </summary>
    public class SerializingBinaryWriter : BinaryWriter
    {
        /// <summary>
        /// The true passed to the base constructor leaves the stream open when the writer is
        /// disposed, so the caller still owns the stream and must close it.
        /// </summary>
        public SerializingBinaryWriter(Stream output)
            : base(output, Encoding.UTF8, true)
        {
        }

        /// <summary>
        /// BinaryWriter.Write(string) throws on null, so a flag goes first: null writes one false
        /// byte, while "ab" writes true, then a length byte of 2, then the two UTF-8 bytes.
        /// </summary>
        public void WriteNullable(string value)
        {
            Write(value != null);
            if (value != null)
            {
                Write(value);
            }
        }

        /// <summary>
        /// Writes sixteen raw bytes in Guid.ToByteArray order with no length prefix; ReadGuid reads
        /// back exactly sixteen.
        /// </summary>
        public void Write(Guid value)
        {
            Write(value.ToByteArray());
        }

        /// <summary>
        /// When present this is flag, 8-byte ID, 4-byte sub ID and 16-byte GUID, 29 bytes in all; a
        /// null EntityID is the single false byte.
        /// </summary>
        public void Write(EntityID value)
        {
            Write(value != null);
            if (value == null)
            {
                return;
            }
            Write(value.ID);
            Write(value.SubID);
            Write(value.ServerGUID);
        }

        public void Write(AttributeInfo value)
        {
            Write(value != null);
            if (value == null)
            {
                return;
            }
            Write(value.attribute_id);
            WriteNullable(value.name);
        }

        /// <summary>
        /// This overload and the ones below for EmbeddedFileAttribute, DocType, DocReference,
        /// DocLayoutReference and CADPublishSettings write no presence flag, so their value must
        /// not be null: reading its fields would throw before anything is written.
        /// </summary>
        public void Write(FilePlaceHolder value)
        {
            WriteNullable(value.Name);
            WriteNullable(value.value);
            Write(value.attribute);
        }

        public void Write(EmbeddedFileAttribute value)
        {
            Write(value.attribute_id);
            WriteNullable(value.full_name);
            WriteNullable(value.value);
            WriteNullable(value.property);
            WriteNullable(value.layout);
            WriteNullable(value.block);
        }

        public void Write(DocType value)
        {
            WriteNullable(value.extension);
            WriteNullable(value.description);
        }

        public void Write(DocReference value)
        {
            WriteNullable(value.file_path);
            // The mode goes as its int value, and the reader casts whatever int it reads straight
            // back to ReferenceMode.
            Write((int)value.mode);
        }

        public void Write(DocLayoutReference value)
        {
            WriteNullable(value.file);
            WriteNullable(value.name);
            WriteNullable(value.sheet_number);
        }

        /// <summary>
        /// No manager has format specific data yet, so only the presence flag goes.
        /// </summary>
        public void Write(DocumentSpecificData value)
        {
            Write(value != null);
        }

        /// <summary>
        /// The fixed order is: two frame settings, three DPI values, the DCT flag, export flags,
        /// three hatch types, rotation and the xref flag. After these come the device info and page
        /// parameters, each behind its own flag, so the reader must follow the same sequence.
        /// </summary>
        public void Write(CADPublishSettings value)
        {
            Write((int)value.OLEFrame);
            Write((int)value.ImageFrame);
            Write(value.ImagesDPI);
            Write(value.GeometryDPI);
            Write(value.HatchDPI);
            Write(value.UseDCTCompression);
            Write((int)value.ExportFlags);
            Write((int)value.SolidHatchesType);
            Write((int)value.GradientHatchesType);
            Write((int)value.OtherHatchesType);
            Write((int)value.PlotRotation);
            Write(value.KeepUnloadedXrefs);
            // The device info block is its flag followed by two names, and each name carries its
            // own null flag inside the block.
            Write(value.PlotDeviceInfo != null);
            if (value.PlotDeviceInfo != null)
            {
                WriteNullable(value.PlotDeviceInfo.DeviceName);
                WriteNullable(value.PlotDeviceInfo.MediaName);
            }
            Write(value.PageParams != null);
            if (value.PageParams != null)
            {
                Write(value.PageParams.PaperWidth);
                Write(value.PageParams.PaperHeight);
                Write(value.PageParams.LeftMargin);
                Write(value.PageParams.RightMargin);
                Write(value.PageParams.TopMargin);
                Write(value.PageParams.BottomMargin);
            }
        }
    }

    /// <summary>
    /// Reads what SerializingBinaryWriter writes.
    /// </summary>
    public class SerializingBinaryReader : BinaryReader
    {
        /// <summary>
        /// The stream stays open when the reader is disposed, as with the writer.
        /// </summary>
        public SerializingBinaryReader(Stream input)
            : base(input, Encoding.UTF8, true)
        {
        }

        public string ReadNullableString()
        {
            return ReadBoolean() ? ReadString() : null;
        }

        public Guid ReadGuid()
        {
            // At the end of the stream ReadBytes returns fewer than sixteen bytes, and the Guid
            // constructor then throws on the short array.
            return new Guid(ReadBytes(16));
        }

        public EntityID ReadEntityID()
        {
            if (!ReadBoolean())
            {
                return null;
            }
            // C# evaluates arguments left to right, so ID, sub ID and GUID are read in the order
            // they were written.
            return new EntityID(ReadInt64(), ReadInt32(), ReadGuid());
        }

        public AttributeInfo ReadAttributeInfo()
        {
            if (!ReadBoolean())
            {
                return null;
            }
            // Object initializers run in textual order, so the attribute ID is read before the
            // name, matching the writer.
            return new AttributeInfo { attribute_id = ReadEntityID(), name = ReadNullableString() };
        }

        public FilePlaceHolder ReadFilePlaceHolder()
        {
            return new FilePlaceHolder { Name = ReadNullableString(), value = ReadNullableString(), attribute = ReadAttributeInfo() };
        }

        public EmbeddedFileAttribute ReadEmbeddedFileAttribute()
        {
            return new EmbeddedFileAttribute
            {
                attribute_id = ReadEntityID(),
                full_name = ReadNullableString(),
                value = ReadNullableString(),
                property = ReadNullableString(),
                layout = ReadNullableString(),
                block = ReadNullableString()
            };
        }

        public DocType ReadDocType()
        {
            // The first string read is the extension and the second the description, the order the
            // writer used; they are passed to the DocType constructor in that order.
            return new DocType(ReadNullableString(), ReadNullableString());
        }

        public DocReference ReadDocReference()
        {
            return new DocReference(ReadNullableString(), (ReferenceMode)ReadInt32());
        }

        public DocLayoutReference ReadDocLayoutReference()
        {
            return new DocLayoutReference(ReadNullableString(), ReadNullableString(), ReadNullableString());
        }

        public CADPublishSettings ReadCADPublishSettings()
        {
            // The initializer members are read top to bottom in the writer's order. Moving any
            // line here or in the writer shifts every value that follows.
            var settings = new CADPublishSettings
            {
                OLEFrame = (CADPublishFrameSetting)ReadInt32(),
                ImageFrame = (CADPublishFrameSetting)ReadInt32(),
                ImagesDPI = ReadUInt16(),
                GeometryDPI = ReadUInt16(),
                HatchDPI = ReadUInt16(),
                UseDCTCompression = ReadBoolean(),
                ExportFlags = (PDFExportParams.PDFExportFlags)ReadInt32(),
                SolidHatchesType = (PDFExportParams.ExportHatchesType)ReadInt32(),
                GradientHatchesType = (PDFExportParams.ExportHatchesType)ReadInt32(),
                OtherHatchesType = (PDFExportParams.ExportHatchesType)ReadInt32(),
                PlotRotation = (TeighaPlotRotation)ReadInt32(),
                KeepUnloadedXrefs = ReadBoolean()
            };
            // When the flag is false, nothing more is read for the device info and PlotDeviceInfo
            // is left unassigned; the page parameters below work the same way.
            if (ReadBoolean())
            {
                settings.PlotDeviceInfo = new CADPlotDeviceInfo { DeviceName = ReadNullableString(), MediaName = ReadNullableString() };
            }
            if (ReadBoolean())
            {
                settings.PageParams = new CADPageParams
                {
                    PaperWidth = ReadDouble(),
                    PaperHeight = ReadDouble(),
                    LeftMargin = ReadDouble(),
                    RightMargin = ReadDouble(),
                    TopMargin = ReadDouble(),
                    BottomMargin = ReadDouble()
                };
            }
            return settings;
        }
    }
}
