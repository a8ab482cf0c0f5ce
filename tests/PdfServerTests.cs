using System;
using WfrLib;
using Xunit;

namespace WfrLib.Tests
{
	public class PdfServerTests
	{
		[Fact]
		public void WithoutCreatedObjectCallsAnswerMinus12()
		{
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
	}
}
