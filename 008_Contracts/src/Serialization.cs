using System;
using System.IO;
using System.Text;
using Contracts.Data;

namespace Contracts.Serialization
{
    /// <summary>
    /// Writes the product's types on the proxy's wire. A value that may be null goes as a bool
    /// (present) then its fields; strings that may be null likewise.
    /// </summary>
    public class SerializingBinaryWriter : BinaryWriter
    {
        public SerializingBinaryWriter(Stream output)
            : base(output, Encoding.UTF8, true)
        {
        }

        public void WriteNullable(string value)
        {
            Write(value != null);
            if (value != null)
            {
                Write(value);
            }
        }

        public void Write(Guid value)
        {
            Write(value.ToByteArray());
        }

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
    }

    /// <summary>
    /// Reads what SerializingBinaryWriter writes.
    /// </summary>
    public class SerializingBinaryReader : BinaryReader
    {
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
            return new Guid(ReadBytes(16));
        }

        public EntityID ReadEntityID()
        {
            if (!ReadBoolean())
            {
                return null;
            }
            return new EntityID(ReadInt64(), ReadInt32(), ReadGuid());
        }

        public AttributeInfo ReadAttributeInfo()
        {
            if (!ReadBoolean())
            {
                return null;
            }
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

        public DocumentSpecificData ReadDocumentSpecificData()
        {
            return ReadBoolean() ? new DocumentSpecificData() : null;
        }
    }
}
