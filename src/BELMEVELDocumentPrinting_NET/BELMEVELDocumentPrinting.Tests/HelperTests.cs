/*
 * Checks Helper's log writer, XML readers, GetTranslation and assembly resolver in-process. Test
 * parallelization is switched off for the whole assembly because these tests and the e-mail tests
 * change static state such as Helper.LogFile and the CloudEmail fields. The XML test pins the
 * exact required-value error text, including its double space. It also shows how defaults, blanks
 * and padding whitespace are handled.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZENTAVEL.Tests
{
    public class HelperTests
    {
        [Fact]
        public void AddToLogFile_AppendsTimestampedLine_AndWritesNothingWithoutLogFile()
        {
            string sLogFile = Path.GetTempFileName();
            try
            {
                Helper.LogFile = sLogFile;
                Helper.AddToLogFile("Printing started ");
                // With LogFile empty, AddToLogFile is expected to write nothing, so the file keeps
                // only the single line from the call above.
                Helper.LogFile = string.Empty;
                Helper.AddToLogFile("not logged");

                string[] lines = File.ReadAllLines(sLogFile);
                Assert.Single(lines);
                // The line holds the date, the time, then the message, and the trailing space of
                // the logged text is not kept because the pattern ends right after "started".
                Assert.Matches(new Regex(@"^\d\d/\d\d/\d{4} - \d\d:\d\d:\d\d - Printing started$"), lines[0]);
            }
            finally
            {
                Helper.LogFile = string.Empty;
                File.Delete(sLogFile);
            }
        }

        [Fact]
        public void XmlReaders_ReadValuesDefaultsAndMissingRequiredValues()
        {
            XmlDocument xmlDoc = new XmlDocument();
            // Name holds the literal text " <![CDATA[Invoice]]> " as escaped characters, which
            // GetXmlNodeValue is expected to reduce to Invoice, and Item's attributes carry
            // padding spaces to check trimming.
            xmlDoc.LoadXml("<Doc><Name> &lt;![CDATA[Invoice]]&gt; </Name><Empty/><Item Count=' 42 ' Code=' A1 ' On='true' Off=''/></Doc>");
            XmlNode oItem = xmlDoc.SelectSingleNode("Doc/Item");

            Assert.Equal("Invoice", Helper.GetXmlNodeValue(xmlDoc, "Doc/Name", "Name", true, string.Empty));
            Assert.Equal("none", Helper.GetXmlNodeValue(xmlDoc, "Doc/Absent", "Absent", false, "none"));
            Assert.Null(Helper.GetXmlNode(xmlDoc, "Doc/Absent", "Absent", false));
            Assert.Equal("Invalid XML document.  'Absent' value is missing.", Assert.Throws<Exception>(() => Helper.GetXmlNode(xmlDoc, "Doc/Absent", "Absent", true)).Message);
            Assert.Equal("Invalid XML document.  'Absent' value is missing.", Assert.Throws<Exception>(() => Helper.GetXmlNodeValue(xmlDoc, "Doc/Absent", "Absent", true, string.Empty)).Message);

            // An empty element reads as false even with a default of true, while a null node that
            // is not required returns the default.
            Assert.False(Helper.GetXmlNodeValue(xmlDoc.SelectSingleNode("Doc/Empty"), "Empty", true, true));
            Assert.True(Helper.GetXmlNodeValue(null, "Absent", false, true));
            Assert.False(Helper.GetXmlAttrValue(oItem, "Off", true, true));
            Assert.True(Helper.GetXmlAttrValue(oItem, "On", true, false));
            // ' 42 ' parses to 42 once trimmed, and an absent optional attribute yields its
            // default for int, string and bool alike.
            Assert.Equal(42, Helper.GetXmlAttrValue(oItem, "Count", true, 0));
            Assert.Equal("A1", Helper.GetXmlAttrValue(oItem, "Code", true, string.Empty));
            Assert.Equal(7, Helper.GetXmlAttrValue(oItem, "Absent", false, 7));
            Assert.Equal("none", Helper.GetXmlAttrValue(oItem, "Absent", false, "none"));
            Assert.True(Helper.GetXmlAttrValue(oItem, "Absent", false, true));
            Assert.Equal("Invalid XML document.  'Absent' value is missing.", Assert.Throws<Exception>(() => Helper.GetXmlAttrValue(oItem, "Absent", true, 0)).Message);
        }

        [Fact]
        public void GetTranslation_ReturnsTheTextUnchanged()
        {
            Assert.Equal("&Print", Helper.GetTranslation("&Print", true));
        }

        [Fact]
        public void LoadAssemblyResolve_LoadsFromBaseAndDevExpressFromControls()
        {
            // The base folder is the parent of the test assembly's folder, and DevExpress
            // assemblies are expected in its Controls subfolder.
            string sBase = Directory.GetParent(Path.GetDirectoryName(typeof(Helper).Assembly.Location)).FullName;
            string sOther = WriteAssembly("BELMEVELResolveTest", sBase);
            string sDevExpress = WriteAssembly("DevExpress.Data.v15.2", Path.Combine(sBase, "Controls"));

            Helper.LoadAssemblyResolve();

            // The test assembly does not reference these names, so Assembly.Load finds them only
            // through the resolver registered above.
            Assert.Equal(sOther, Assembly.Load("BELMEVELResolveTest").Location);
            Assert.Equal(sDevExpress, Assembly.Load("DevExpress.Data.v15.2").Location);
        }

        private static string WriteAssembly(string Name, string Folder)
        {
            Directory.CreateDirectory(Folder);
            // Save access with a target folder writes an empty module-only assembly to disk, and
            // the returned path is where Save puts the file.
            AssemblyBuilder oBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(Name), AssemblyBuilderAccess.Save, Folder);
            oBuilder.DefineDynamicModule(Name, Name + ".dll");
            oBuilder.Save(Name + ".dll");
            return Path.Combine(Folder, Name + ".dll");
        }
    }
}
