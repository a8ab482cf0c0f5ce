/*
 * Exercises Preview through one object per test instance, disposed together with the test's temp
 * directory. The tests check both error modes on a missing file. They check that settings, pages
 * and saves belong to the open report until Close and Create. They check that imported CSV data
 * can be read, changed cell by cell and exported, and that the dialogs and printing accept a Form
 * as owner.
 */
using System;
using System.IO;
using System.Windows.Forms;
using WfrLib;
using Xunit;

namespace WfrLib.Tests
{
	public class PreviewTests : IDisposable
	{
		readonly string m_dir = Path.Combine(Path.GetTempPath(), "wfrlib-tests-" + Guid.NewGuid());
		readonly string m_input;
		/// <summary>
		/// Each test gets a fresh object in the default error mode, which throws.
		/// </summary>
		readonly Preview m_preview = Preview.CreateObject();

		public PreviewTests()
		{
			Directory.CreateDirectory(m_dir);
			m_input = Path.Combine(m_dir, "report.wfr");
			File.WriteAllText(m_input, "report");
		}

		public void Dispose()
		{
			m_preview.Dispose();
			Directory.Delete(m_dir, true);
		}

		[Fact]
		public void OpenOfAMissingFileThrowsOrReturnsTheCode()
		{
			string missing = Path.Combine(m_dir, "missing.wfr");
			// By default the failure throws with this message; after SetErrorMode(0) the same call
			// returns -2 and keeps it as the last error code.
			Exception e = Assert.ThrowsAny<Exception>(() => m_preview.Open(missing));
			Assert.Equal("file not found: " + missing, e.Message);
			m_preview.SetErrorMode(0);
			Assert.Equal(-2, m_preview.Open(missing));
			Assert.Equal(-2, m_preview.GetLastErrorCode());
		}

		[Fact]
		public void OneReportKeepsItsSettingsPagesAndSaves()
		{
			Assert.Equal(0, m_preview.Open(m_input));
			m_preview.SetVariable("v", "1");
			m_preview.SetOption("o", "2");
			// SetOptions takes several name=value pairs separated by semicolons, so b reads back
			// as 4.
			m_preview.SetOptions("a=3;b=4");
			m_preview.SetPrintOption("p", "5");
			m_preview.SetPrintOptions("c=6");
			m_preview.SetPrintOptionId("id");
			m_preview.SetTitle("title");
			m_preview.SetReportTitle("report title");
			m_preview.ItemScript("script");
			m_preview.SetFontFile(m_input);
			Assert.Equal(new[] { "1", "2", "4", "5", "6", "title", "report title" }, new[] {
				m_preview.GetVariable("v"), m_preview.GetOption("o"), m_preview.GetOption("b"), m_preview.GetPrintOption("p"),
				m_preview.GetPrintOption("c"), m_preview.GetTitle(), m_preview.GetReportTitle() });
			m_preview.AddReport();
			Assert.Equal(2, m_preview.GetPageCount());
			m_preview.SetPageNo(1);
			Assert.Equal(1, m_preview.GetPageNo());
			string saved = Path.Combine(m_dir, "saved.txt");
			Assert.Equal(0, m_preview.Save(0, saved));
			// The saved file holds only the variable, not the options or titles.
			Assert.Equal("variable: v=1\n", File.ReadAllText(saved));
			// Mono gives a byte SAFEARRAY back as null.
			Assert.Null(m_preview.GetBinaryImage(0));
			Assert.Equal(0, m_preview.Close());
			// Close followed by Create leaves an empty report with no pages.
			Assert.Equal(0, m_preview.Create());
			Assert.Equal(0, m_preview.GetPageCount());
		}

		[Fact]
		public void DataIsImportedReadChangedAndExported()
		{
			string csv = Path.Combine(m_dir, "items.csv");
			File.WriteAllText(csv, "name,qty\napple,3\npear,5\n");
			Assert.Equal(0, m_preview.Import("items", 2, csv));
			int id = m_preview.GetDataId("items", false);
			// The header row names the fields and is not counted: X counts fields, Y counts data
			// rows, and qty is field 1 counted from 0.
			Assert.Equal(new[] { 2, 2, 1 }, new[] { m_preview.GetDataCountX(id), m_preview.GetDataCountY(id), m_preview.SearchDataX(id, "qty") });
			Assert.Equal("pear", m_preview.GetDataValue(id, 0, 1));
			// Indices are field then row. Setting field 0 of row 2, one past the last row, appends
			// a row whose other field stays empty, as the fig line shows.
			m_preview.SetDataValue(id, 1, 0, "4");
			m_preview.SetDataValue(id, 0, 2, "fig");
			Assert.Equal("name,qty\napple,4\npear,5\nfig,\n", m_preview.ExportStr("items"));
			string exported = Path.Combine(m_dir, "exported.csv");
			m_preview.Export("items", 2, exported);
			Assert.Equal(m_preview.ExportStr("items"), File.ReadAllText(exported));
			// Field 2 lies past the last field, so reading it throws.
			Assert.ThrowsAny<Exception>(() => m_preview.GetDataValue(id, 2, 0));
			// A negative id or index throws, or comes back as the code in error mode 0.
			Exception e = Assert.ThrowsAny<Exception>(() => m_preview.SearchDataX(id, "unknown"));
			Assert.Equal("no field is called: unknown", e.Message);
			m_preview.SetErrorMode(0);
			// An unknown data name gives -3 in error mode 0.
			Assert.Equal(-3, m_preview.GetDataId("unknown", false));
		}

		[Fact]
		public void DialogsAndPrintingRunOverAForm()
		{
			using (Form form = new Form())
			{
				// ShowDialog returns -1 while no report is open.
				Assert.Equal(-1, m_preview.ShowDialog(form));
				m_preview.Open(m_input);
				Assert.Equal(0, m_preview.ShowDialog(form, true, "caption"));
				Assert.Equal(0, m_preview.ShowDialogEx(form, 10, 20, 300, 200));
				Assert.Equal(0, m_preview.PrintOut(form));
			}
		}
	}
}
