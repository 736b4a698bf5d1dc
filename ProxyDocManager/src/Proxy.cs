/*
 * Turns pipe commands into calls on one IDocManager. Each public method takes the same
 * reader/writer pair, so Program.ProcessData can find and call it by name. Each method reads its
 * arguments in a fixed wire order, calls the manager, and writes the results. Lists go out as a
 * count followed by the items, and methods that write a success flag add the message only when
 * that flag is false. Any exception propagates to ProcessData, which turns it into a failure
 * reply.
 */
using System;
using System.Collections.Generic;
using Contracts;
using Contracts.Data;
using Contracts.DocManagement;
using Contracts.Responses;
using Contracts.Serialization;
using ProxyDocManager.Managers;


namespace ProxyDocManager
{
	public class Proxy
	{
		private IDocManager _doc_manager;

		public Proxy(IDocManager doc_manager)
		{
			_doc_manager = doc_manager;
		}

		/// <summary>
		/// Disposes the wrapped manager and writes nothing, so the reply payload is empty.
		/// </summary>
		public void Dispose(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			_doc_manager.Dispose();
		}

		public void BeginSave(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			_doc_manager.BeginSave();
		}

		/// <summary>
		/// Reads path, read-only flag, exclusive flag in that order; the same path is passed as
		/// both of the manager's first two arguments.
		/// </summary>
		public void Open(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			var file = reader.ReadString();
			var read_only = reader.ReadBoolean();
			var exclusive = reader.ReadBoolean();

			var response = _doc_manager.Open(file, file, read_only, exclusive);
			// The caller must read a message only when Ok is false.
			writer.Write(response.Ok);
			if (!response.Ok)
				writer.Write(response.Message);
		}

		public void OpenForDwgWithFullLoading(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			var file = reader.ReadString();

			var response = _doc_manager.OpenForDwgWithFullLoading(file);

			writer.Write(response.Ok);
			if (!response.Ok)
				writer.Write(response.Message);
		}

		/// <summary>
		/// Only DWG, PDF and XLSX managers make previews; for any other manager this writes false
		/// without trying.
		/// </summary>
		public void GetPreview(SerializingBinaryReader reader, SerializingBinaryWriter writer) {
			var file = reader.ReadString();
			var img_file = reader.ReadString();
			var result = false;
			if (_doc_manager is DWGManager) {
				result = ((DWGManager)_doc_manager).GetPreview(file, img_file);
			} else if (_doc_manager is PDFManager) {
				result = ((PDFManager)_doc_manager).GetPreview(file, img_file);
			} else if (_doc_manager is XLSXManager) {
				result = ((XLSXManager)_doc_manager).GetPreview(file, img_file);
			}
			writer.Write(result);
		}
		
		public void CreateFile(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			var file = reader.ReadString();
		
			string message;
			// The message is sent only on failure, using the same pattern as Open.
			var result = _doc_manager.CreateFile(file, out message);
			writer.Write(result);
			if (!result)
				writer.Write(message);
		}
		
		public void CanHandle(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			var extension = reader.ReadString();
			var result = _doc_manager.CanHandle(extension);
			writer.Write(result);
		}
		
		public void CreateFileFrom(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			var file = reader.ReadString();
			var id = reader.ReadEntityID();
		
			bool out_of_date;
			// Replies with the manager's out-of-date flag.
			_doc_manager.CreateFileFrom(file, id, out out_of_date);
			writer.Write(out_of_date);
		}


		/// <summary>
		/// Writes nothing; errors reach the caller only through ProcessData's failure reply.
		/// </summary>
		public void CreateLINZTiffFrom(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			var file = reader.ReadString();
			_doc_manager.CreateLINZTiffFrom(file);
		}





		public void CreateCSV(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			var file = reader.ReadString();
			_doc_manager.CreateCSV(file);
		}
		
		public void EndSave(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			var file = reader.ReadString();
			_doc_manager.EndSave(file);
		}
		
		public void CancelSave(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			_doc_manager.CancelSave();
		}
		
		public void FindReferences(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			var result = _doc_manager.FindReferences();
			writer.Write(result);
		}
		
		public void FindAttributes(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			// Sent as a count followed by each attribute.
			var attributes = _doc_manager.FindAttributes();
			writer.Write(attributes.Count);
			attributes.ForEach(r => writer.Write(r));
		}
		
		public void GetAvailableTypes(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			var extension = reader.ReadString();
		
			var result = _doc_manager.GetAvailableTypes(extension);
			writer.Write(result.Count);
			result.ForEach(r => writer.Write(r));
		}
		
		public void GetDocumentType(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			var result = _doc_manager.GetDocumentType();
			// The document type enum is sent as its Int32 value.
			writer.Write((int) result);
		}
		
		public void GetPlaceHolders(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			var result = _doc_manager.GetPlaceHolders();
			writer.Write(result.Count);
			result.ForEach(r => writer.Write(r));
		}
		
		public void GetReferences(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			var result = _doc_manager.GetReferences();
			writer.Write(result.Count);
			result.ForEach(r => writer.Write(r));
		}
		
		public void GetStandardAttributes(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			var result = _doc_manager.GetStandardAttributes();
			writer.Write(result.Count);
		
			foreach (var i in result)
			{
				writer.Write(i.Key);
				// A null value is sent as an empty string so the reader always gets a pair of
				// strings.
				writer.Write(i.Value != null ? i.Value.ToString() : string.Empty);
			}
		}
		
		public void GetLayoutNames(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			var result = _doc_manager.GetLayouts();
			writer.Write(result.Count);

			foreach (var i in result)
			{
				writer.Write(i);
			}
		}

		public void GetPlotDevices(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			// Nested layout: outer count, then for each device its key, inner count and inner
			// key/value pairs. Example: devices with 3 and 1 entries give 2, key, 3, three pairs,
			// key, 1, one pair.
			var result = _doc_manager.GetPlotDevices();
			writer.Write(result.Count);
			foreach (var r in result)
			{
				writer.Write(r.Key);

				writer.Write(r.Value.Count);
				foreach (var ri in r.Value)
				{
					writer.Write(ri.Key);
					writer.Write(ri.Value);
				}
			}
		}
		
		public void GetUnmanagedReferences(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			var result = _doc_manager.GetUnmanagedReferences();
			writer.Write(result.Count);
			result.ForEach(r => writer.Write(r));
		}
		
		public void ManageReferences(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			// Field names are compared ignoring case, so a repeated name keeps the last ID read.
			var originals = new Dictionary<string, EntityID>(StringComparer.InvariantCultureIgnoreCase);
			var length = reader.ReadInt32();
		
			for (var i = 0; i < length; i++)
			{
				var field_name = reader.ReadString();
				var file_id = reader.ReadEntityID();
				originals[field_name] = file_id;
			}
		
			_doc_manager.ManageReferences(originals);
		}
		
		public void SubstituteAttributePlaceholders(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			var data = new List<FilePlaceHolder>();
			// Count first, then that many placeholders.
			var length = reader.ReadInt32();

			for (var i = 0; i < length; i++)
			{
				var ph = reader.ReadFilePlaceHolder();
				data.Add(ph);
			}

			string message;
			var result = _doc_manager.SubstituteAttributePlaceholders(data, out message);
			writer.Write(result);
			if (!result)
				writer.Write(message);
		}
		
		public void SubstitutePlainTextPlaceholders(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			// Keys ignore case, and a later duplicate overwrites an earlier value.
			var data = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
			var length = reader.ReadInt32();
		
			for (var i = 0; i < length; i++)
			{
				var key = reader.ReadString();
				var value = reader.ReadString();
				data[key] = value;
			}

			string message;
			var result = _doc_manager.SubstitutePlainTextPlaceholders(data, out message);
			writer.Write(result);
			if (!result)
				writer.Write(message);
		}
		
		public void UpdateAttributes(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			// 0 selects a plain key/value dictionary; any other value selects a list of embedded
			// file attributes.
			var is_dict = reader.ReadInt32();
			if (is_dict == 0)
			{
				var data = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
				var length = reader.ReadInt32();

				for (var i = 0; i < length; i++)
				{
					var key = reader.ReadString();
					var value = reader.ReadString();
					data[key] = value;
				}

				_doc_manager.UpdateAttributes(data);
			}
			else
			{
				var data = new List<EmbeddedFileAttribute>();
				var length = reader.ReadInt32();

				for (var i = 0; i < length; i++)
				{
					var value = reader.ReadEmbeddedFileAttribute();
					data.Add(value);
				}

				_doc_manager.UpdateAttributes(data);
			}
		}

		public void UpdateCADBlockAttributes(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			var data = new List<EmbeddedFileAttribute>();
			var length = reader.ReadInt32();

			for (var i = 0; i < length; i++)
			{
				var value = reader.ReadEmbeddedFileAttribute();
				data.Add(value);
			}

			_doc_manager.UpdateCADBlockAttributes(data);
		}
		public void CADPublish(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			var filename = reader.ReadString();

			// Uses the default comparer and Add, so a repeated layout key throws; arguments
			// evaluate left to right, so the first string read is the key.
			var layout_names = new Dictionary<string, string>();
			var length = reader.ReadInt32();
			for (var i = 0; i < length; i++)
			{
				layout_names.Add(reader.ReadString(), reader.ReadString());
			}
			// The plot style directory and settings come after the layout pairs, so their order on the
			// wire is fixed.
			var plot_style_directory = reader.ReadString();
			var settings = reader.ReadCADPublishSettings();


			_doc_manager.CADPublish(filename, layout_names, plot_style_directory, settings);
		}

		public void RemoveReferences(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			// Wire layout: type count, then for each type an Int32 type, a string count and the
			// strings; a repeated type throws on Add.
			var field_values = new Dictionary<ReferenceType, HashSet<string>>();

			var field_count = reader.ReadInt32();
			for (var i = 0; i < field_count; i++)
			{
				var type = (ReferenceType) reader.ReadInt32();
				field_values.Add(type, new HashSet<string>());
				var count = reader.ReadInt32();
				for (var j = 0; j < count; j++)
					field_values[type].Add(reader.ReadString());
			}
			_doc_manager.RemoveReferences(field_values);
		}

		public void MergeFiles(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			var files_to_process = new List<string>();
			// The file list comes first and the merge location after it.
			var count = reader.ReadInt32();
			for (var i = 0; i < count; i++)
				files_to_process.Add(reader.ReadString());

			var merge_location = reader.ReadString();

			_doc_manager.MergeFiles(files_to_process, merge_location);
		}

		public void CanProvideStandardAttributes(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			var result = _doc_manager.CanProvideStandardAttributes();
			writer.Write(result);
		}

		public void UpdateReferencedFiles(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			// Maps original to replacement, with case-insensitive originals; the last duplicate
			// wins.
			var items = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
			var length = reader.ReadInt32();
			for (var i = 0; i < length; i++)
			{
				var original = reader.ReadString();
				var replacement = reader.ReadString();
				items[original] = replacement;
			}
			_doc_manager.UpdateReferencedFiles(items);
		}

		public void CreateIndexableFile(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			var result = _doc_manager.CreateIndexableFile();
			writer.Write(result);
		}




		public void GetDocumentSpecificData(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			var result = _doc_manager.GetDocumentSpecificData();
			// The manager's result is written as returned.
			writer.Write(result);
		}
		public void CanSupportReferences(SerializingBinaryReader reader, SerializingBinaryWriter writer)
		{
			var result = _doc_manager.CanSupportReferences();
			writer.Write(result);
		}
	}
}
