/*
 * xUnit tests of Lppx2Helper's name lookup, using a LabelManager2 Application whose FullName
 * points into a new temp folder for each test. The constructor creates the folder and Dispose
 * deletes it. Tests write Lppa.ini and config/cs.ini there, then check HostAppName and BrandName,
 * and the defaults when the files or keys are missing.
 */
namespace Lppx2Helper2015.Tests
{
	using System;
	using System.IO;
	using LabelManager2;
	using Lppx2Helper;
	using Xunit;

	public sealed class Lppx2HelperTests : IDisposable
	{
		private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		private readonly Application _application;

		public Lppx2HelperTests()
		{
			Directory.CreateDirectory(Path.Combine(_folder, "config"));
			_application = new Application { Name = "LABELVIEW 2015", FullName = Path.Combine(_folder, "lppa.exe") };
		}

		public void Dispose()
		{
			Directory.Delete(_folder, true);
		}

		private void WriteIniFiles(string csIni)
		{
			// The decoy cs.ini key under [Other] makes the test pass only if the path is taken
			// from [CONFIG_FILES].
			File.WriteAllText(Path.Combine(_folder, "Lppa.ini"), string.Format("[Other]\ncs.ini=nowhere\n[CONFIG_FILES]\ncs.ini={0}\n", Path.Combine(_folder, "config")));
			File.WriteAllText(Path.Combine(_folder, "config", "cs.ini"), csIni);
		}

		[Fact]
		public void GetApplication_WithoutLabelview_ReturnsNull()
		{
			Assert.Null(Lppx2Helper.GetApplication());
		}

		[Fact]
		public void Names_AreReadFromGeneralSectionOfCsIniNamedByLppaIni()
		{
			// The padded, lower-case name key and the Name key under [Print] make the expected
			// values depend on trimming, case-insensitive keys and reading only [General].
			WriteIniFiles("[Print]\nName=Printer\n\n[General]\n name = TEKLYNX Label Designer \nBRANDNAME=TEKLYNX\n");

			Assert.Equal("TEKLYNX Label Designer", Lppx2Helper.HostAppName(_application));
			Assert.Equal("TEKLYNX", Lppx2Helper.BrandName(_application));
		}

		[Fact]
		public void Names_FallBackToDefaults_WithoutLppaIniOrKey()
		{
			Assert.Equal("LABELVIEW 2015", Lppx2Helper.HostAppName(_application));
			Assert.Equal("LABELVIEW", Lppx2Helper.BrandName(_application));

			// The [general] section has no name keys, so the defaults must still come back.
			WriteIniFiles("[general]\nVersion=2015\n");

			Assert.Equal("LABELVIEW 2015", Lppx2Helper.HostAppName(_application));
			Assert.Equal("LABELVIEW", Lppx2Helper.BrandName(_application));
		}
	}
}
