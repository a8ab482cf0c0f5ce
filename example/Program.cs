// WfrLib's example: Example.exe <input file> <CSV file> <output PDF>
using System;
using WfrLib;

static class Program
{
	// The data type of a CSV file in Import (@TYPE_CSV).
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
	}
}
