/*
 * Exercises PdfServer in its "Command" mode against the command-line program. That program writes
 * the arguments it received as a text listing into the /pdf file, or writes a one-line reason into
 * the /rf file and exits with 1. Each test instance gets its own directory under the temp path
 * with a small input file, and Dispose removes it. Several tests count WfrLib_* files in the temp
 * path before and after a run to check that nothing temporary is left. One test writes logging
 * settings into HKEY_LOCAL_MACHINE under the key read from LogStart's code.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using WfrLib;
using Xunit;

namespace WfrLib.Tests
{
	public class PdfServerTests : IDisposable
	{
		/// <summary>
		/// The Guid suffix gives each test instance a directory of its own, since xUnit builds a
		/// new instance for every test.
		/// </summary>
		readonly string m_dir = Path.Combine(Path.GetTempPath(), "wfrlib-tests-" + Guid.NewGuid());
		readonly string m_input;
		readonly string m_pdf;

		public PdfServerTests()
		{
			Directory.CreateDirectory(m_dir);
			m_input = Path.Combine(m_dir, "report.wfr");
			m_pdf = Path.Combine(m_dir, "out.pdf");
			// The content does not matter, because the command-line program only checks that the
			// input file exists.
			File.WriteAllText(m_input, "report");
		}

		public void Dispose()
		{
			Directory.Delete(m_dir, true);
		}

		[Fact]
		public void WithoutCreatedObjectCallsAnswerMinus12()
		{
			// Built with new rather than CreateObject, the server has no underlying object. Each
			// call is expected to return -12 and record it as the last error code; error mode 0
			// makes it return the code instead of throwing.
			using (PdfServer server = new PdfServer())
			{
				server.SetErrorMode(0);
				Assert.Equal(-12, server.Open("in.wfr"));
				Assert.Equal(-12, server.PdfOut("out.pdf"));
				Assert.Equal(-12, server.GetLastErrorCode());
			}
			// Mono has no COM activation, so the default exception mode throws.
			Assert.ThrowsAny<Exception>(() => PdfServer.CreateObject());
		}

		[Fact]
		public void PdfOutPassesEveryArgumentInOrder()
		{
			using (PdfServer server = PdfServer.CreateObject("Command"))
			{
				Assert.Equal(0, server.Open(m_input, "user", "secret"));
				// CSV and XML data take null as info2, and Import2 takes null for no script.
				server.Import("d1", 1, "a.csv", null);
				server.Import2("d2", 2, "b.csv", null, "", "", "where", "order");
				// Null scripts still appear as two empty values for d3: the program reads eight
				// values whenever the seventh value after /d is not a switch, and here it is an
				// empty string.
				server.Import2("d3", 2, "c.csv", null, "", "", null, null);
				server.SetVariable("v", "1");
				server.SetOption("o", "2");
				server.SetFontFile("f.ttf");
				server.AddReport();
				Assert.Equal(0, server.PdfOut(m_pdf, "popt"));
			}
			// The listing shows each call's arguments in the order the calls were made, with nulls
			// as empty fields and no password. The pdf option comes last because PdfOut passes it.
			Assert.Equal(new[] {
				"input: " + m_input,
				"user: user",
				"data: d1 | 1 | a.csv |  |  | ",
				"data: d2 | 2 | b.csv |  |  |  | where | order",
				"data: d3 | 2 | c.csv |  |  |  |  | ",
				"variable: v=1",
				"option: o=2",
				"font: f.ttf",
				"add report",
				"pdf option: popt" }, File.ReadAllLines(m_pdf));
		}

		[Fact]
		public void FailedRunGivesExitCodeAndReasonAndLeavesNoTempFile()
		{
			// The count is taken before the run so that a temp file left behind by PdfOut would
			// raise it.
			int before = TempFileCount();
			string missing = Path.Combine(m_dir, "missing.wfr");
			using (PdfServer server = PdfServer.CreateObject("Command"))
			{
				server.SetErrorMode(0);
				server.Open(missing);
				// In error mode 0 the program's exit code 1 comes back as the result, and the
				// reason from the /rf file becomes the last error message.
				Assert.Equal(1, server.PdfOut(m_pdf));
				Assert.Equal(1, server.GetLastErrorCode());
				Assert.Equal("input file not found: " + missing, server.GetLastErrorMsg());
				// Error mode 1 turns the same failure into an exception carrying that reason as
				// its message.
				server.SetErrorMode(1);
				Exception e = Assert.ThrowsAny<Exception>(() => server.PdfOut(m_pdf));
				Assert.Equal("input file not found: " + missing, e.Message);
			}
			Assert.Equal(before, TempFileCount());
		}

		[Fact]
		public void GetPdfImageReturnsTheWrittenBytesAndLeavesNoTempFile()
		{
			int before = TempFileCount();
			using (PdfServer server = PdfServer.CreateObject("Command"))
			{
				server.Open(m_input);
				server.SetVariable("v", "1");
				server.PdfOut(m_pdf);
				Assert.Equal(File.ReadAllBytes(m_pdf), server.GetPdfImage());
			}
			Assert.Equal(before, TempFileCount());
		}

		[Fact]
		public void AfterCloseTheNextDocumentCarriesOnlyItsOwnArguments()
		{
			using (PdfServer server = PdfServer.CreateObject("Command"))
			{
				server.Open(m_input);
				server.SetVariable("a", "1");
				server.PdfOut(m_pdf);
				// Close must drop variable a, so the second listing holds only b. Its pdf option
				// is empty because PdfOut was called without one.
				server.Close();
				server.Open(m_input);
				server.SetVariable("b", "2");
				server.PdfOut(m_pdf);
			}
			Assert.Equal(new[] { "input: " + m_input, "variable: b=2", "pdf option: " }, File.ReadAllLines(m_pdf));
		}

		[Fact]
		public void UnsupportedCallAnswersMinus12OrThrows()
		{
			using (PdfServer server = PdfServer.CreateObject("Command"))
			{
				// In the default error mode an unsupported call throws; after SetErrorMode(0) it
				// returns -12 and sets the last error code.
				Assert.ThrowsAny<Exception>(() => server.GetPageCount());
				server.SetErrorMode(0);
				Assert.Equal(-12, server.GetPageCount());
				Assert.Equal(-12, server.GetLastErrorCode());
			}
		}

		[Fact]
		public void GetVersionInfoGivesTheAssemblyVersionParts()
		{
			Version version = typeof(PdfServer).Assembly.GetName().Version;
			using (PdfServer server = PdfServer.CreateObject("Command"))
			{
				// Levels 1 to 4 give Major, Minor, Build and Revision of the WfrLib assembly
				// version, while levels 0 and 5 give -1.
				Assert.Equal(new[] { -1, version.Major, version.Minor, version.Build, version.Revision, -1 },
					Enumerable.Range(0, 6).Select(level => server.GetVersionInfo(level)));
			}
		}

		[Fact]
		public void UniqueAndTempFileNamesDifferOnEachCall()
		{
			using (PdfServer server = PdfServer.CreateObject("Command"))
			{
				string first = server.GetUniqueFileName("dir", "name", ".ext");
				// The name joins dir and fname with a backslash and an underscore before a varying
				// part, so two calls in a row differ. GetTempFilePath builds its names the same
				// way under Path.GetTempPath().
				Assert.StartsWith("dir\\name_", first);
				Assert.EndsWith(".ext", first);
				Assert.NotEqual(first, server.GetUniqueFileName("dir", "name", ".ext"));
				string temp = server.GetTempFilePath("base", ".tmp");
				Assert.StartsWith(Path.GetTempPath() + "base_", temp);
				Assert.EndsWith(".tmp", temp);
				Assert.NotEqual(temp, server.GetTempFilePath("base", ".tmp"));
			}
		}

		[Fact]
		public void LogMasksThePasswordAndNoErrorDeleteKeepsOnlyAFailedRunsLog()
		{
			string logFolder = Path.Combine(m_dir, "log");
			Directory.CreateDirectory(logFolder);
			// This writes to HKEY_LOCAL_MACHINE. The finally block removes the whole subtree even
			// when an assertion fails.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LogKey()))
			{
				key.SetValue("LogFolder", logFolder);
				key.SetValue("LogOption", "NoErrorDelete=on");
			}
			try
			{
				// The server is not in a using block, so Dispose runs exactly where the test
				// checks whether the log was deleted.
				PdfServer server = PdfServer.CreateObject("Command");
				server.Open(m_input, "user", "secret");
				server.PdfOut(m_pdf);
				string log = Directory.GetFiles(logFolder).Single();
				// The log records the command line with the password replaced by four asterisks.
				Assert.Contains("/passwd \"****\"", File.ReadAllText(log));
				Assert.DoesNotContain("secret", File.ReadAllText(log));
				server.Dispose();
				// With NoErrorDelete=on, disposing after a successful run deletes its log. The
				// failed run that follows keeps its log, which leaves exactly one file.
				Assert.False(File.Exists(log));

				server = PdfServer.CreateObject("Command");
				server.SetErrorMode(0);
				server.Open(Path.Combine(m_dir, "missing.wfr"));
				server.PdfOut(m_pdf);
				server.Dispose();
				Assert.Single(Directory.GetFiles(logFolder));
			}
			finally
			{
				Registry.LocalMachine.DeleteSubKeyTree(LogKey());
			}
		}

		static int TempFileCount()
		{
			// WfrLib_ is the prefix the library's temp files are expected to carry.
			return Directory.GetFiles(Path.GetTempPath(), "WfrLib_*").Length;
		}

		// The key that LogStart opens, read from the string its code loads.
		static string LogKey()
		{
			// LogStart is private, so reflection finds it by name. The key is taken from the first
			// string its code loads, so the test follows whatever key LogStart uses.
			MethodInfo logStart = typeof(PdfServer).GetMethod("LogStart", BindingFlags.NonPublic | BindingFlags.Instance);
			byte[] il = logStart.GetMethodBody().GetILAsByteArray();
			int ldstr = Array.IndexOf(il, (byte)0x72);
			// The four bytes after the found byte form the metadata token that ResolveString turns
			// back into the string.
			return logStart.Module.ResolveString(BitConverter.ToInt32(il, ldstr + 1));
		}
	}
}
