/*
 * Passes a project path and an output file path to TDProjectVersionHelper.RunTDProjectTool, then
 * parses the XML written there into lists of TDElementInfo stored in a TDElements by element type.
 * GetObjectTreeHeadersAndFooters owns that output file and deletes it afterwards.
 * ProcessObjectTreeXML drops the first line, parses the rest and hands each group of models, TINs,
 * views, templates or functions to ProcessElement, which reads each entry's header and footer.
 * GetExtensionForTinType supplies the disk-name extension for TINs.
 */
using Contracts.Data;
using System;
using System.Linq;
using System.Xml.Linq;
using Contracts;
using Contracts.IO;
using System.Collections.Generic;

namespace SynergyFileServerContracts
{
    public static class TDProjectHelper
    {
        public static void GetObjectTreeHeadersAndFooters(string temp_project, int version, out TDElements elems)
        {
            // A fresh Guid name under the shared temp path keeps separate calls from writing to
            // the same output file.
            var file = Path.Combine(TempPathHelper.Instance.TempPath, Guid.NewGuid().ToString());
            try
            {
                // If the tool or the parsing throws, the exception propagates and the finally
                // block still removes the output file.
                elems = new TDElements();
                var args = $"\"{temp_project}\" -xml_headers_and_footers \"{file}\"";
                TDProjectVersionHelper.RunTDProjectTool(version, args);
                ProcessObjectTreeXML(file, elems);
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(file) && File.Exists(file))
                {
                    File.Delete(file, false);
                }
            }
        }

        public static void ProcessObjectTreeXML(string data_file, TDElements elems)
        {
            string[] lines = File.ReadAllLines(data_file);
            // A file with fewer than two lines holds nothing after the dropped first line, so
            // elems is left untouched and no temp file is made.
            if(lines.Length < 2)
            {
                return;
            }
            string temp_file = Path.GetTempFileName();
            try
            {
                // The first line is dropped and the remainder rewritten to a second temp file, so
                // the XML document must begin on line two of the tool output.
                File.WriteAllLines(temp_file, lines.Skip(1));
                var doc = XDocument.Load(temp_file);
                // The root's namespace is reused for every lookup below, so names match whether or
                // not the output declares a default namespace.
                var ns = doc.Root.Name.Namespace;
                // Only the first results element is read; its direct children are the groups, and
                // a group with any other name falls through every branch and is ignored.
                var results = doc.Descendants(ns + "results").FirstOrDefault()?.Elements();
                if (results == null)
                {
                    return;
                }
                foreach (var element in results)
                {
                    if (element.Name.LocalName == "models")
                    {
                        // Descendants finds model elements at any depth inside the group, not only
                        // direct children; the other four groups are searched the same way.
                        var models = element.Descendants(ns + "model");
                        elems[TDElementType.Model] = ProcessElement(ns, models, (t) => "model");
                    }
                    else if (element.Name.LocalName == "tins")
                    {
                        var models = element.Descendants(ns + "tin");
                        elems[TDElementType.TIN] = ProcessElement(ns, models, (t) => GetExtensionForTinType(t));
                    }
                    else if (element.Name.LocalName == "views")
                    {
                        var models = element.Descendants(ns + "view");
                        elems[TDElementType.View] = ProcessElement(ns, models, (t) => "view");
                    }
                    else if (element.Name.LocalName == "templates")
                    {
                        var models = element.Descendants(ns + "template");
                        elems[TDElementType.Template] = ProcessElement(ns, models, (t) => "template");
                    }
                    else if (element.Name.LocalName == "functions")
                    {
                        var models = element.Descendants(ns + "function");
                        elems[TDElementType.Function] = ProcessElement(ns, models, (t) => "function");
                    }
                }
            }
            finally
            {
                if (File.Exists(temp_file))
                {
                    File.SafeDelete(temp_file);
                }
            }
        }

        private static List<TDElementInfo> ProcessElement(XNamespace ns, IEnumerable<XElement> elements, Func<string, string> get_ext_for_type)
        {
            List<TDElementInfo> results = new List<TDElementInfo>();
            foreach (var n in elements)
            {
                // Only direct child elements are searched and the first header and first footer
                // win; an entry lacking either is skipped.
                var e = n.Nodes().OfType<XElement>();
                var header = e.FirstOrDefault(x => x.Name == ns + "header");
                var footer = e.FirstOrDefault(x => x.Name == ns + "footer");
                if (header != null && footer != null)
                {
                    var type = header.Element(ns + "type")?.Value;
                    var ext = get_ext_for_type(type);
                    // name and diskname are required, since a footer without them makes .Value
                    // throw NullReferenceException; sharename, groupname and the header type are
                    // optional and become null. Example: diskname ground with TIN type 275 gives
                    // disk_name ground.gtin.
                    var el = new TDElementInfo()
                    {
                        name = footer.Element(ns + "name").Value,
                        disk_name = footer.Element(ns + "diskname").Value + "." + ext,
                        share_name = footer.Element(ns + "sharename")?.Value,
                        group_name = footer.Element(ns + "groupname")?.Value,
                        type = type
                    };
                    results.Add(el);
                }
            }
            // is_shared is set after the loop: any non-blank share name marks the entry as shared.
            results.ForEach((x) => x.is_shared = !string.IsNullOrWhiteSpace(x.share_name));
            return results;
        }

        public static string GetExtensionForTinType(string type)
        {
            // Compares the raw type string: 275 maps to gtin, 70 to stin, and anything else,
            // including null from a missing header type, to tin.
            if(type == "275")
            {
                return "gtin";
            }
            else if(type == "70")
            {
                return "stin";
            }
            return "tin";
        }
    }
}
