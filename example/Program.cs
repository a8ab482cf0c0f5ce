// WfrLib's example: Example.exe <input file> <CSV file> <output PDF>
using System;
using System.Windows.Forms;
using WfrLib;

static class Program
{
	// The data type passed to Import for the CSV file; the stand-ins read any type as CSV.
	const int TYPE_CSV = 2;

	static void Main(string[] args)
	{
		using (PdfServer server = PdfServer.CreateObject("Command"))
		{
			server.SetErrorMode(0);
			server.Open(args[0]);
			server.Import("data", TYPE_CSV, args[1]);
			server.SetVariable("title", "Example");
			int iRC = server.PdfOut(args[2]);
			Console.WriteLine("PdfServer.PdfOut: {0} {1}", iRC, server.GetLastErrorMsg());
		}
		using (Preview preview = Preview.CreateObject())
		using (Form form = new Form())
		{
			preview.SetErrorMode(0);
			Console.WriteLine("Preview.Open: {0}", preview.Open(args[0]));
			Console.WriteLine("Preview.Import: {0}", preview.Import("data", TYPE_CSV, args[1]));
			Console.WriteLine("Preview.ShowDialog: {0}", preview.ShowDialog(form));
			Console.WriteLine("Preview.PrintOut: {0}", preview.PrintOut(form));
		}
	}
}
