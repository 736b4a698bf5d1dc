// Stand-in for the CAD system's external project tool that TDProjectHelper runs (plain stand-in).
// It answers "<project>" -xml_headers_and_footers "<out>" from a stand-in project file: each
// <element kind="model|tin|view|template|function" name=".." diskname=".." [type=".."]
// [share=".."] [group=".."]/> becomes one header/footer pair in the out file, after a first line.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

static class Program
{
    static readonly string[] Kinds = { "model", "tin", "view", "template", "function" };

    static XElement Opt(string name, XAttribute a) => a == null ? null : new XElement(name, a.Value);

    static int Main(string[] args)
    {
        if (args.Length != 3 || args[1] != "-xml_headers_and_footers")
        {
            Console.Error.WriteLine("usage: TDProjectTool \"<project>\" -xml_headers_and_footers \"<out>\"");
            return 2;
        }
        var elements = XDocument.Load(args[0]).Root.Elements("element");
        var results = new XElement("results", Kinds.Select(k => new XElement(k + "s",
            elements.Where(e => (string)e.Attribute("kind") == k).Select(e => new XElement(k,
                new XElement("header", Opt("type", e.Attribute("type"))),
                new XElement("footer", Opt("name", e.Attribute("name")), Opt("diskname", e.Attribute("diskname")),
                    Opt("sharename", e.Attribute("share")), Opt("groupname", e.Attribute("group"))))))));
        File.WriteAllText(args[2], "Headers and footers of " + args[0] + Environment.NewLine + new XElement("object_tree", results));
        return 0;
    }
}
