/*
 * Builds a sample PDF through PBEx, then reopens the saved file and prints what it reads back. The
 * two-page document gets info fields, text, an optional image and optional protection.
 * Command-line arguments are: args[0] the output path, args[1] an optional image, and args[2] and
 * args[3] the user and owner passwords. Every call whose zero result means failure goes through
 * Check, which prints the message that call left in the shared ErrorOutput buffer. The exit code
 * is 1 if any checked call failed.
 */
using System;
using System.Runtime.InteropServices;

// The calling program's part: buffers of its own, then the library's functions by object number.
class Program
{
	/// <summary>
	/// One buffer receives the UTF-16 error message of every call, so Check must read it before the
	/// next call overwrites it.
	/// </summary>
	static IntPtr ErrorOutput = Marshal.AllocHGlobal(4096);
	static int Failures = 0;

	static int Check(string Name, int Result)
	{
		if(Result == 0)
		{
			Console.WriteLine(Name + ": " + Marshal.PtrToStringUni(ErrorOutput));
			Failures++;
		}
		return Result;
	}

	static int Main(string[] args)
	{
		// Receives the strings that getters such as GetPDFTitle write out.
		IntPtr Output = Marshal.AllocHGlobal(4096);
		// With no passwords given, the file is saved unprotected and reopens with an empty
		// password.
		string OwnerPassword = args.Length > 3 ? args[3] : "";

		Check("Dummy", PBEx.Dummy());
		// CreatePDF(-1) returns the ID it picked, and 0 on failure, so Check's return value
		// doubles as the ID.
		int ID = Check("CreatePDF", PBEx.CreatePDF(-1, ErrorOutput));
		Console.WriteLine("ID: " + ID);

		Check("SetPDFTitle", PBEx.SetPDFTitle(ID, "PBEx example", ErrorOutput));
		Check("SetPDFAuthor", PBEx.SetPDFAuthor(ID, "PBEx", ErrorOutput));
		Check("SetPDFSubject", PBEx.SetPDFSubject(ID, "Example", ErrorOutput));
		Check("SetPDFKeywords", PBEx.SetPDFKeywords(ID, "pdf, example", ErrorOutput));
		Check("SetPDFCreator", PBEx.SetPDFCreator(ID, "example", ErrorOutput));

		Check("SetPDFFont", PBEx.SetPDFFont(ID, "Arial", 14, PBEx.PBEx_PDF_Font_Bold, ErrorOutput));
		// Colour bytes run red in the low byte, then green, then blue, so this is pure red;
		// unchecked lets the uint literal become an int.
		Check("SetPDFTextColor", PBEx.SetPDFTextColor(ID, unchecked((int)0xFF0000FF), ErrorOutput));
		Check("SetPDFPageMargin", PBEx.SetPDFPageMargin(ID, 50, 50, 50, 50, ErrorOutput));
		Check("AddPDFText", PBEx.AddPDFText(ID, "A paragraph of text written by the example, long enough to wrap inside the margins of the page.\nA second line after a line break.", ErrorOutput));

		if(args.Length > 1)
		{
			Check("AddPDFImage", PBEx.AddPDFImage(ID, args[1], 50, 200, 200, -1, ErrorOutput));
		}

		Check("AddPDFPage", PBEx.AddPDFPage(ID, ErrorOutput));
		// Applies to the page just added, leaving the first page A4 portrait.
		Check("SetPDFPageSize", PBEx.SetPDFPageSize(ID, PBEx.PBEx_PDF_PageSize_A5, PBEx.PBEx_PDF_PageOrientation_Landscape, ErrorOutput));

		if(args.Length > 3)
		{
			// Permission flags in order: extract, modify, fill forms, annotate, print,
			// full-quality print.
			Check("ProtectPDF", PBEx.ProtectPDF(ID, args[2], args[3], 1, 0, 1, 0, 1, 1, ErrorOutput));
		}

		Check("SavePDF", PBEx.SavePDF(ID, args[0], ErrorOutput));
		Check("ClosePDF", PBEx.ClosePDF(ID, ErrorOutput));

		ID = Check("OpenPDF", PBEx.OpenPDF(-1, args[0], OwnerPassword, ErrorOutput));
		Console.WriteLine("Opened as ID: " + ID);
		Console.WriteLine("Pages: " + Check("GetPDFPageTotal", PBEx.GetPDFPageTotal(ID, ErrorOutput)));
		Console.WriteLine("Page size: " + Check("GetPDFPageSize", PBEx.GetPDFPageSize(ID, ErrorOutput)) + " (A5 = " + PBEx.PBEx_PDF_PageSize_A5 + ")");
		// Not checked, since portrait is 0 and would count as a failure.
		Console.WriteLine("Orientation: " + PBEx.GetPDFPageOrientation(ID, ErrorOutput) + " (landscape = " + PBEx.PBEx_PDF_PageOrientation_Landscape + ")");

		if(Check("GetPDFTitle", PBEx.GetPDFTitle(ID, Output, ErrorOutput)) == 1)
		{
			Console.WriteLine("Title: " + Marshal.PtrToStringUni(Output));
		}
		return Failures == 0 ? 0 : 1;
	}
}
