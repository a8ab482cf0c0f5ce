// Stand-in for the report engine's command-line PDF program, which is not to be had here. It
// reads the command line as PdfServer.PdfOut builds it and renders no real PDF: the /pdf file gets
// a plain-text listing of what it received, in the order received, never the password. A missing
// input file or a missing /pdf writes a one-line reason into the /rf file and exits with 1.
using System;
using System.Collections.Generic;
using System.IO;

static class Program
{
	static readonly string[] Switches = { "/user", "/passwd", "/d", "/v", "/o", "/font", "/add", "/pdf", "/pdf_option", "/rf" };

	static int Main(string[] args)
	{
		List<string> listing = new List<string>();
		string input = args.Length > 1 ? args[1] : "";
		string pdf = null;
		string rf = null;
		listing.Add("input: " + input);
		for (int i = 2; i < args.Length; i++)
		{
			switch (args[i])
			{
				case "/user": listing.Add("user: " + args[++i]); break;
				case "/passwd": i++; break;
				case "/d":
					// Import passes 6 values, Import2 two more scripts before the next switch.
					int count = (i + 7 < args.Length && Array.IndexOf(Switches, args[i + 7]) < 0) ? 8 : 6;
					listing.Add("data: " + string.Join(" | ", args, i + 1, count));
					i += count;
					break;
				case "/v": listing.Add("variable: " + args[++i] + "=" + args[++i]); break;
				case "/o": listing.Add("option: " + args[++i] + "=" + args[++i]); break;
				case "/font": listing.Add("font: " + args[++i]); break;
				case "/add": listing.Add("add report"); break;
				case "/pdf": pdf = args[++i]; break;
				case "/pdf_option": listing.Add("pdf option: " + args[++i]); break;
				case "/rf": rf = args[++i]; break;
			}
		}
		string reason = !File.Exists(input) ? "input file not found: " + input
			: pdf == null ? "no /pdf output file given" : null;
		if (reason != null)
		{
			if (rf != null)
			{
				File.WriteAllText(rf, reason);
			}
			return 1;
		}
		File.WriteAllLines(pdf, listing);
		return 0;
	}
}
