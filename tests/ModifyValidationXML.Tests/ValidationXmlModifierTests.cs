/*
 * Runs the installer program's Main in process through reflection against a fresh temporary root,
 * then checks what it leaves behind: the rewritten validation workflow XML, the appended settings
 * lines, or the text of the message box it raises. Each test builds its input under sRoot and
 * calls RunMain with positional arguments. RunMain closes any modal box so that a reported error
 * does not block the test.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace ModifyValidationXML.Tests
{
	public class ValidationXmlModifierTests
	{
		/// <summary>
		/// The test seeds only the last of these patterns and then expects each of the four exactly
		/// once, so missing patterns must be added and existing ones not duplicated.
		/// </summary>
		static readonly string[] Patterns = { "urn:epc:pat:sgtin-64:*.*.*.*", "urn:epc:pat:sgtin-96:*.*.*.*", "urn:epc:pat:sscc-64:*.*.*", "urn:epc:pat:sscc-96:*.*.*" };
		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets its own empty random
		/// directory.
		/// </summary>
		readonly string sRoot = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

		// Positional arguments as the installer passes them: [0] root, [3] java properties, [10] validation bundle, last solution
		string[] InstallerArgs(string sJavaProperties, string sValidationBundle, string sSolutionNumber)
		{
			return new[] { sRoot, "", "", sJavaProperties, "", "", "", "", "", "", sValidationBundle, sSolutionNumber };
		}

		// Runs the program's Main; returns the caption of the message box it showed, closing it, or null if none
		static string RunMain(string[] args)
		{
			string sCaption = null;
			// A Windows Forms timer ticks through the thread's message loop, which a modal message
			// box pumps. That lets the handler run while Main is blocked in the box.
			Timer oTimer = new Timer { Interval = 100 };
			oTimer.Tick += (s, e) =>
			{
				if (Application.OpenForms.Count == 0)
					return;
				// The first open form's Text is returned, and the last test matches the error
				// wording in it.
				Form oBox = Application.OpenForms[0];
				sCaption = oBox.Text;
				oBox.Close();
			};
			oTimer.Start();
			try
			{
				// Main is static and non-public, which is why the NonPublic flag is needed.
				// Exceptions it throws arrive wrapped in TargetInvocationException.
				Assembly.Load("ModifyValidationXML").GetType("ModifyValidationXML.ValidationXmlModifier")
					.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
			}
			finally
			{
				oTimer.Dispose();
			}
			return sCaption;
		}

		[Fact]
		public void Solution216987SetsAdvancedFilterAndAddsMissingEpcPatterns()
		{
			string sXmlFile = Path.Combine(Directory.CreateDirectory(Path.Combine(sRoot, "DORVODORWorkFlowComponents")).FullName, "DORVODOR Validation WorkFlow.emsproj.runtime.xml");
			XElement oProducerConfig = new XElement("builder-producer-config", new XElement("aggregate-filter", new XElement("type", "Simple"),
				new XElement("advanced-filters", new XElement("advanced-filter", new XAttribute("type", "EPC"), Patterns[3]))));
			// The producer configuration is stored as XML text inside an attribute value, so the
			// result is parsed twice below.
			new XElement("event-manager", new XElement("event-controls", new XElement("event-control",
				new XElement("init-param", new XAttribute("name", "producerConfig"), new XAttribute("value", oProducerConfig.ToString()))))).Save(sXmlFile);

			Assert.Null(RunMain(InstallerArgs("0", "1", "216987")));

			XElement oResult = XElement.Parse(XElement.Load(sXmlFile).Descendants("init-param").Single().Attribute("value").Value);
			Assert.Equal("Advanced", oResult.Element("aggregate-filter").Element("type").Value);
			foreach (string sPattern in Patterns)
				Assert.Single(oResult.Descendants("advanced-filter"), n => n.Attribute("type").Value == "EPC" && n.Value == sPattern);
		}

		[Fact]
		public void Solution217053AppendsEventChunkSizeOnce()
		{
			string sClassesDir = Path.Combine(sRoot, "classes");
			string sSettingsFile = Path.Combine(Directory.CreateDirectory(Path.Combine(sClassesDir, "com", "solralio", "rfid", "wms4000", "resources")).FullName, "WMS4000Settings.properties");
			string sOriginal = "SERVER=localhost\n";
			File.WriteAllText(sSettingsFile, sOriginal);
			// Writing under HKLM needs an elevated process.
			using (RegistryKey oKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\DORVODOR Global\\DORVODOR RFID 2.0\\JAVAWEB"))
				oKey.SetValue("classesdir", sClassesDir);

			Assert.Null(RunMain(InstallerArgs("1", "0", "217053")));
			// sOriginal already ends in "\n", so the first Environment.NewLine leaves an empty
			// line before the comment.
			string sExpected = sOriginal + Environment.NewLine + "#events downloading size" + Environment.NewLine + "EVENTS_CHUNK_SIZE=100" + Environment.NewLine;
			Assert.Equal(sExpected, File.ReadAllText(sSettingsFile));

			// A second identical run must leave the file unchanged, so the setting is appended
			// only once.
			Assert.Null(RunMain(InstallerArgs("1", "0", "217053")));
			Assert.Equal(sExpected, File.ReadAllText(sSettingsFile));
		}

		[Fact]
		public void MissingValidationXmlIsShownInMessageBox()
		{
			// No XML file exists under sRoot, so the missing path must come back through the
			// message box.
			string sCaption = RunMain(InstallerArgs("0", "1", "216987"));

			Assert.Contains("The file " + sRoot + "\\DORVODORWorkFlowComponents\\DORVODOR Validation WorkFlow.emsproj.runtime.xml doesn't exist", sCaption);
		}
	}
}
