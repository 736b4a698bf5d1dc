/*
 * Checks TDProjectHelper: GetObjectTreeHeadersAndFooters reads a project through an external tool,
 * and ProcessObjectTreeXML parses the tool's output into TDElements grouped by element type.
 * Describe joins every field of an element with pipes, so each assertion compares all of them at
 * once. Process writes text to a temporary file, parses it into the given or a new TDElements, and
 * deletes the file even if parsing throws.
 */
using Contracts.Data;
using SynergyFileServerContracts;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SynergyFileServerContracts.Tests
{
    public class TDProjectHelperTests
    {
        private static string Describe(TDElementInfo e) => $"{e.name}|{e.disk_name}|{e.type}|{e.share_name}|{e.group_name}|{e.is_shared}";

        [Fact]
        public void GetObjectTreeHeadersAndFooters_ReadsTheProjectThroughTheTool()
        {
            var dir = Path.Combine(Path.GetTempPath(), "tdp_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var project = Path.Combine(dir, "site.tdproj");
            File.WriteAllText(project, @"<tdproject>
  <element kind=""model"" name=""Ground"" diskname=""ground"" share=""Survey"" group=""Design""/>
  <element kind=""tin"" name=""Surface"" diskname=""surface"" type=""275""/>
  <element kind=""view"" name=""Plan"" diskname=""plan""/>
</tdproject>");
            Environment.SetEnvironmentVariable("TD_PROJECT_TOOL_41", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TDProjectTool.exe"));
            Environment.SetEnvironmentVariable("TEMP_PATH", Path.Combine(dir, "tmp"));
            try
            {
                TDProjectHelper.GetObjectTreeHeadersAndFooters(project, 41, out var elems);
                // Disk names get an extension by kind, and is_shared is True only where a share
                // name is given.
                Assert.Equal("Ground|ground.model||Survey|Design|True", Describe(Assert.Single(elems.GetElements(TDElementType.Model))));
                Assert.Equal("Surface|surface.gtin|275|||False", Describe(Assert.Single(elems.GetElements(TDElementType.TIN))));
                Assert.Equal("Plan|plan.view||||False", Describe(Assert.Single(elems.GetElements(TDElementType.View))));
                Assert.Empty(elems.GetElements(TDElementType.Function));
                Assert.Empty(Directory.GetFiles(Path.Combine(dir, "tmp")));
            }
            finally
            {
                // Only TEMP_PATH is cleared here; deleting dir removes both the project and the
                // tmp folder.
                Environment.SetEnvironmentVariable("TEMP_PATH", null);
                Directory.Delete(dir, true);
            }
        }

        private static TDElements Process(string text, TDElements elems = null)
        {
            var file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, text);
                // Passing an existing TDElements lets a test check that parsing keeps earlier
                // entries.
                elems = elems ?? new TDElements();
                TDProjectHelper.ProcessObjectTreeXML(file, elems);
                return elems;
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ProcessObjectTreeXML_SkipsFirstLine_MapsTinTypes_SkipsIncomplete_SetsShared()
        {
            const string F = "<footer><name>{0}</name><diskname>{0}</diskname>{1}</footer>";
            string Tin(string n, string type, string share = "") => $"<tin><header><type>{type}</type></header>{string.Format(F, n, share)}</tin>";
            // The first line is not XML and must be skipped, and the default namespace urn:t must
            // not stop elements from matching.
            var elems = Process("Tool 1.0 <not xml>\n<tree xmlns=\"urn:t\"><results><tins>"
                + Tin("g", "275", "<sharename>S</sharename>") + Tin("s", "70", "<sharename> </sharename>") + Tin("o", "12")
                + "<tin><header/></tin><tin>" + string.Format(F, "nohead", "") + "</tin>"
                + "</tins><unknown/></results></tree>");
            // Type 275 gives .gtin, 70 gives .stin and 12 gives .tin, and a whitespace-only
            // sharename counts as not shared. Tins missing a header or a footer are dropped.
            Assert.Equal(new[] { "g|g.gtin|275|S||True", "s|s.stin|70|||False", "o|o.tin|12|||False" },
                elems.GetElements(TDElementType.TIN).Select(Describe));
            // Only the TIN key is created; the unknown element adds nothing.
            Assert.Single(elems);
        }

        [Fact]
        public void ProcessObjectTreeXML_LeavesElementsWhenNothingToRead()
        {
            var elems = new TDElements { [TDElementType.View] = new System.Collections.Generic.List<TDElementInfo>() };
            Process("<only one line/>", elems);
            Process("header\n<tree><other/></tree>", elems);
            Process("header\n<tree><results><models/></results></tree>", elems);
            // A one-line file and a tree without results add nothing, but an empty models section
            // still adds a Model key after the existing View key.
            Assert.Equal(new[] { TDElementType.View, TDElementType.Model }, elems.Keys.ToArray());
        }
    }
}
