/*
 * xUnit tests call PBEx directly and check its results in two ways. Some read its static state or
 * getters. Others save a file and parse it back with PdfSharp, where Content flattens a page into
 * "operator: operands" lines so the tests can match colours, fonts, text runs, positions and image
 * matrices as plain strings. Each test writes error messages into E and reads them back with
 * Error.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using Xunit;

// The library keeps its state in one static array: all tests stay in this one class, so they run one at a time,
// and each uses its own IDs. Slot 0 is left free for the test of CreatePDF(-1).
public class PBExTests
{
	/// <summary>
	/// xUnit builds a new class instance per test, so each test gets its own 4096-byte error
	/// buffer.
	/// </summary>
	IntPtr E = Marshal.AllocHGlobal(4096);

	static string TempPath()
	{
		// A GUID name keeps saved files from different tests apart.
		return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
	}

	string Error()
	{
		return Marshal.PtrToStringUni(E);
	}

	/// <summary>
	/// Passes IntPtr.Zero as the error pointer, which the library accepts, and fails the test
	/// unless the getter returns 1.
	/// </summary>
	static string Get(Func<int, IntPtr, IntPtr, int> Function, int ID)
	{
		IntPtr Output = Marshal.AllocHGlobal(4096);
		Assert.Equal(1, Function(ID, Output, IntPtr.Zero));
		return Marshal.PtrToStringUni(Output);
	}

	// The operators of a saved page's content, one "name: operands" line each.
	static List<string> Content(string PathName, int Page)
	{
		List<string> Lines = new List<string>();
		// Import mode opens the saved file read-only; each top-level content item is taken to be
		// an operator, and its operands print in PDF syntax.
		foreach(CObject Item in ContentReader.ReadContent(PdfReader.Open(PathName, PdfDocumentOpenMode.Import).Pages[Page]))
		{
			COperator Operator = (COperator)Item;
			string Line = Operator.OpCode.Name + ":";
			foreach(CObject Operand in Operator.Operands)
			{
				Line += " " + Operand;
			}
			Lines.Add(Line);
		}
		return Lines;
	}

	[Fact]
	public void DummyReturnsOne()
	{
		Assert.Equal(1, PBEx.Dummy());
	}

	[Fact]
	public void CreateMakesOneA4PageWithArial20()
	{
		int ID = 100;
		Assert.Equal(1, PBEx.CreatePDF(ID, E));
		Assert.Equal(1, PBEx.IsPDF(ID, E));
		Assert.Equal(1, PBEx.GetPDFPageTotal(ID, E));
		Assert.Equal(PBEx.PBEx_PDF_PageSize_A4, PBEx.GetPDFPageSize(ID, E));
		Assert.Equal(PBEx.PBEx_PDF_PageOrientation_Portrait, PBEx.GetPDFPageOrientation(ID, E));

		string PathName = TempPath();
		Assert.Equal(1, PBEx.SetPDFTextColor(ID, unchecked((int)0xFF000000), E));
		Assert.Equal(1, PBEx.AddPDFText(ID, "Default", E));
		Assert.Equal(1, PBEx.SavePDF(ID, PathName, E));
		// The default font is size 20 and is the page's first font resource, /F0.
		Assert.Contains("Tf: /F0 20", Content(PathName, 0));
	}

	[Fact]
	public void CreateAndOpenWithMinusOneReturnANonZeroFreeID()
	{
		// Slot 0 must be free, yet the returned ID must not be 0, because 0 is the failure value.
		Assert.Null(PBEx.PBIDObject[0]);
		int ID = PBEx.CreatePDF(-1, E);
		Assert.NotEqual(0, ID);
		Assert.Equal(1, PBEx.IsPDF(ID, E));

		string PathName = TempPath();
		Assert.Equal(1, PBEx.SavePDF(ID, PathName, E));
		int OpenedID = PBEx.OpenPDF(-1, PathName, "", E);
		Assert.NotEqual(0, OpenedID);
		// The created document still holds its slot, so the opened one must land elsewhere.
		Assert.NotEqual(ID, OpenedID);
		Assert.Equal(1, PBEx.IsPDF(OpenedID, E));
	}

	[Fact]
	public void DocumentInfoIsStoredAndSaved()
	{
		int ID = 110;
		string PathName = TempPath();
		Assert.Equal(1, PBEx.CreatePDF(ID, E));
		Assert.Equal(1, PBEx.SetPDFTitle(ID, "The title", E));
		Assert.Equal(1, PBEx.SetPDFAuthor(ID, "The author", E));
		Assert.Equal(1, PBEx.SetPDFSubject(ID, "The subject", E));
		Assert.Equal(1, PBEx.SetPDFKeywords(ID, "key, words", E));
		Assert.Equal(1, PBEx.SetPDFCreator(ID, "The creator", E));
		Assert.Equal("The title", Get(PBEx.GetPDFTitle, ID));
		Assert.Equal(1, PBEx.SavePDF(ID, PathName, E));

		// With an explicit ID, OpenPDF returns 1 rather than the ID.
		Assert.Equal(1, PBEx.OpenPDF(ID + 1, PathName, "", E));
		Assert.Equal("The title", Get(PBEx.GetPDFTitle, ID + 1));
		Assert.Equal("The author", Get(PBEx.GetPDFAuthor, ID + 1));
		Assert.Equal("The subject", Get(PBEx.GetPDFSubject, ID + 1));
		Assert.Equal("key, words", Get(PBEx.GetPDFKeywords, ID + 1));
		Assert.Equal("The creator", Get(PBEx.GetPDFCreator, ID + 1));
	}

	[Fact]
	public void TextWrapsInsideMarginsInFontAndColour()
	{
		int ID = 120;
		string PathName = TempPath();
		Assert.Equal(1, PBEx.CreatePDF(ID, E));
		Assert.Equal(1, PBEx.SetPDFFont(ID, "Arial", 12, PBEx.PBEx_PDF_Font_Bold | PBEx.PBEx_PDF_Font_Underline, E));
		Assert.Equal(1, PBEx.SetPDFTextColor(ID, unchecked((int)0xFF0080FF), E));
		// The assertions below read 10 as the left edge and 40 as the distance from the 842-point
		// top; the 545 narrows the line enough that "Hello World" splits between its words.
		Assert.Equal(1, PBEx.SetPDFPageMargin(ID, 40, 545, 20, 10, E));
		Assert.Equal(1, PBEx.AddPDFText(ID, "Hello World\nAgain", E));
		Assert.Equal(1, PBEx.SavePDF(ID, PathName, E));

		List<string> Lines = Content(PathName, 0);
		// 0xFF0080FF gives red 0xFF = 1, green 0x80 = 128/255 ≈ 0.502 and blue 0.
		Assert.Contains("rg: 1 0.502 0", Lines);
		Assert.Contains("Tf: /F0 12", Lines);
		Assert.Equal(new[] { "Tj: (Hello)", "Tj: (World)", "Tj: (Again)" }, Lines.FindAll(Line => Line.StartsWith("Tj:")));
		List<string> Positions = Lines.FindAll(Line => Line.StartsWith("Td:"));
		Assert.All(Positions, Line => Assert.StartsWith("Td: 10 ", Line));
		// Field 0 is "Td:" and field 1 the x value, so field 2 is the first line's y; it must fall
		// within one 14-point line below 842 - 40.
		double Top = double.Parse(Positions[0].Split(' ')[2], System.Globalization.CultureInfo.InvariantCulture);
		Assert.InRange(Top, 842 - 40 - 14, 842 - 40);
		// Three rectangles, one for each drawn line, come from the underline flag.
		Assert.Equal(3, Lines.FindAll(Line => Line.StartsWith("re:")).Count);

		PdfDictionary Fonts = PdfReader.Open(PathName, PdfDocumentOpenMode.Import).Pages[0].Resources.Elements.GetDictionary("/Font");
		foreach(string Key in Fonts.Elements.Keys)
		{
			// Bold shows as a ",Bold" suffix on every font resource's base name.
			Assert.EndsWith(",Bold", Fonts.Elements.GetDictionary(Key).Elements.GetName("/BaseFont"));
		}
	}

	[Fact]
	public void FontFlagsMapToStylesAndTextIsBlackByDefault()
	{
		int ID = 130;
		string PathName = TempPath();
		Assert.Equal(1, PBEx.CreatePDF(ID, E));
		Assert.Equal(1, PBEx.AddPDFText(ID, "Black", E));
		Assert.Equal(1, PBEx.SavePDF(ID, PathName, E));
		// Without SetPDFTextColor, text is filled black.
		Assert.Contains("rg: 0 0 0", Content(PathName, 0));

		Assert.Equal(1, PBEx.SetPDFFont(ID, "Arial", 10, PBEx.PBEx_PDF_Font_Italic | PBEx.PBEx_PDF_Font_Strikeout, E));
		// The style flags are checked on the stored font itself through PBIDObject.
		Assert.Equal(PdfSharp.Drawing.XFontStyleEx.Italic | PdfSharp.Drawing.XFontStyleEx.Strikeout, PBEx.PBIDObject[ID].Font.Style);
		Assert.Equal(1, PBEx.SetPDFFont(ID, "Arial", 10, PBEx.PBEx_PDF_Font_Normal, E));
		Assert.Equal(PdfSharp.Drawing.XFontStyleEx.Regular, PBEx.PBIDObject[ID].Font.Style);
	}

	[Fact]
	public void ImageKeepsScalesOrStretchesItsSize()
	{
		int ID = 140;
		string PathName = TempPath();
		Assert.Equal(1, PBEx.CreatePDF(ID, E));
		Assert.Equal(1, PBEx.AddPDFImage(ID, "image.png", 100, 200, -1, -1, E));
		Assert.Equal(1, PBEx.AddPDFImage(ID, "image.png", 100, 300, 128, -1, E));
		Assert.Equal(1, PBEx.AddPDFImage(ID, "image.png", 100, 400, -1, 16, E));
		Assert.Equal(1, PBEx.AddPDFImage(ID, "image.png", 100, 500, 10, 90, E));
		Assert.Equal(0, PBEx.AddPDFImage(ID, "missing.png", 0, 0, -1, -1, E));
		Assert.Contains("missing.png", Error());
		Assert.Equal(1, PBEx.SavePDF(ID, PathName, E));

		// The cm operands are width, 0, 0, height, x, y, with y flipped from the top: -1,-1 gives
		// the image's own 64 by 32 at 842 - 200 - 32 = 610. Width 128 scales height to 64 at 478,
		// height 16 scales width to 32 at 426, and 10 by 90 is stretched as given at 252.
		Assert.Equal(new[] { "cm: 64 0 0 32 100 610", "cm: 128 0 0 64 100 478", "cm: 32 0 0 16 100 426", "cm: 10 0 0 90 100 252" }, Content(PathName, 0).FindAll(Line => Line.StartsWith("cm:")));
	}

	[Fact]
	public void PagesAreAddedCountedSizedAndTurned()
	{
		int ID = 150;
		string PathName = TempPath();
		Assert.Equal(1, PBEx.CreatePDF(ID, E));
		// Size and orientation belong to the current page.
		Assert.Equal(1, PBEx.SetPDFPageSize(ID, PBEx.PBEx_PDF_PageSize_A5, PBEx.PBEx_PDF_PageOrientation_Landscape, E));
		Assert.Equal(PBEx.PBEx_PDF_PageSize_A5, PBEx.GetPDFPageSize(ID, E));
		Assert.Equal(PBEx.PBEx_PDF_PageOrientation_Landscape, PBEx.GetPDFPageOrientation(ID, E));

		// The new page becomes current and starts as A4 portrait.
		Assert.Equal(1, PBEx.AddPDFPage(ID, E));
		Assert.Equal(2, PBEx.GetPDFPageTotal(ID, E));
		Assert.Equal(PBEx.PBEx_PDF_PageSize_A4, PBEx.GetPDFPageSize(ID, E));
		Assert.Equal(PBEx.PBEx_PDF_PageOrientation_Portrait, PBEx.GetPDFPageOrientation(ID, E));

		// Each pair is a size and an orientation, 0 or 1.
		int[,] Cases = { { PBEx.PBEx_PDF_PageSize_A0, 0 }, { PBEx.PBEx_PDF_PageSize_B3, 1 }, { PBEx.PBEx_PDF_PageSize_RA5, 0 }, { PBEx.PBEx_PDF_PageSize_A3, 1 } };
		for(int i = 0; i < Cases.GetLength(0); i++)
		{
			Assert.Equal(1, PBEx.SetPDFPageSize(ID, Cases[i, 0], Cases[i, 1], E));
			Assert.Equal(Cases[i, 0], PBEx.GetPDFPageSize(ID, E));
			Assert.Equal(Cases[i, 1], PBEx.GetPDFPageOrientation(ID, E));
		}
		// An unknown size number falls back to A4.
		Assert.Equal(1, PBEx.SetPDFPageSize(ID, 99, PBEx.PBEx_PDF_PageOrientation_Portrait, E));
		Assert.Equal(PBEx.PBEx_PDF_PageSize_A4, PBEx.GetPDFPageSize(ID, E));
		Assert.Equal(1, PBEx.SetPDFPageSize(ID, PBEx.PBEx_PDF_PageSize_A3, PBEx.PBEx_PDF_PageOrientation_Landscape, E));
		Assert.Equal(1, PBEx.SavePDF(ID, PathName, E));

		PdfDocument Saved = PdfReader.Open(PathName, PdfDocumentOpenMode.Import);
		// The first page kept its A5 landscape, and the second keeps the last setting, A3
		// landscape.
		Assert.Equal(new[] { 595, 420 }, new[] { (int)Math.Round(Saved.Pages[0].Width.Point), (int)Math.Round(Saved.Pages[0].Height.Point) });
		Assert.Equal(new[] { 1191, 842 }, new[] { (int)Math.Round(Saved.Pages[1].Width.Point), (int)Math.Round(Saved.Pages[1].Height.Point) });
	}

	[Fact]
	public void SaveWritesAPdfFile()
	{
		int ID = 160;
		string PathName = TempPath();
		Assert.Equal(1, PBEx.CreatePDF(ID, E));
		Assert.Equal(1, PBEx.SavePDF(ID, PathName, E));
		Assert.StartsWith("%PDF-", File.ReadAllText(PathName));
		Assert.Equal(1, PdfReader.Open(PathName, PdfDocumentOpenMode.Import).PageCount);
	}

	[Fact]
	public void OpenReadsPagesAndInfoAndTakesNewPages()
	{
		int ID = 170;
		string PathName = TempPath();
		PdfDocument Document = new PdfDocument();
		Document.Info.Title = "Written elsewhere";
		Document.AddPage();
		Document.AddPage().Size = PdfSharp.PageSize.Letter;
		Document.Save(PathName);

		Assert.Equal(1, PBEx.OpenPDF(ID, PathName, "", E));
		Assert.Equal(2, PBEx.GetPDFPageTotal(ID, E));
		Assert.Equal(1, PBEx.AddPDFText(ID, "Added", E));
		Assert.Equal("Written elsewhere", Get(PBEx.GetPDFTitle, ID));
		// Clearing E first shows that the 0 for the Letter page comes without a message.
		Marshal.WriteInt16(E, 0);
		Assert.Equal(0, PBEx.GetPDFPageSize(ID, E));
		Assert.Equal("", Error());

		Assert.Equal(1, PBEx.AddPDFPage(ID, E));
		Assert.Equal(3, PBEx.GetPDFPageTotal(ID, E));
		// A page added to an opened file starts as A4.
		Assert.Equal(PBEx.PBEx_PDF_PageSize_A4, PBEx.GetPDFPageSize(ID, E));

		Assert.Equal(0, PBEx.OpenPDF(ID + 1, PathName + ".missing", "", E));
		Assert.StartsWith("Error: ", Error());
	}

	[Fact]
	public void ProtectEncryptsWithPermissionsAndOwnerPassword()
	{
		int ID = 180;
		string PathName = TempPath();
		Assert.Equal(1, PBEx.CreatePDF(ID, E));
		// The 0 for full-quality print shows up as the last false below.
		Assert.Equal(1, PBEx.ProtectPDF(ID, "user", "owner", 1, 0, 1, 0, 1, 0, E));
		Assert.Equal(1, PBEx.SavePDF(ID, PathName, E));

		Assert.Equal(1, PBEx.OpenPDF(ID + 1, PathName, "owner", E));
		Assert.Equal(1, PBEx.GetPDFPageTotal(ID + 1, E));
		// A wrong password fails, and the message mentions the password.
		Assert.Equal(0, PBEx.OpenPDF(ID + 2, PathName, "wrong", E));
		Assert.Contains("password", Error());

		PdfSharp.Pdf.Security.PdfSecuritySettings Settings = PdfReader.Open(PathName, "owner").SecuritySettings;
		Assert.Equal(new[] { true, false, true, false, true, false }, new[] { Settings.PermitExtractContent, Settings.PermitModifyDocument, Settings.PermitFormsFill, Settings.PermitAnnotations, Settings.PermitPrint, Settings.PermitFullQualityPrint });
		Assert.Contains("/Encrypt", File.ReadAllText(PathName));
	}

	[Fact]
	public void CloseDropsTheDocument()
	{
		int ID = 190;
		Assert.Equal(1, PBEx.CreatePDF(ID, E));
		Assert.Equal(1, PBEx.ClosePDF(ID, E));
		Assert.Equal(0, PBEx.IsPDF(ID, E));
		Assert.Equal(0, PBEx.ClosePDF(ID, E));

		int NewID = PBEx.CreatePDF(-1, E);
		Assert.Equal(1, PBEx.ClosePDF(NewID, E));
		// The freed slot is handed out again by the next CreatePDF(-1).
		Assert.Equal(NewID, PBEx.CreatePDF(-1, E));
	}

	[Fact]
	public void FunctionsWithoutADocumentReturnZeroWithTheirMessage()
	{
		int ID = 200;
		IntPtr Output = Marshal.AllocHGlobal(4096);
		List<Func<IntPtr, int>> Calls = new List<Func<IntPtr, int>>
		{
			Error => PBEx.SetPDFTitle(ID, "x", Error), Error => PBEx.GetPDFTitle(ID, Output, Error),
			Error => PBEx.AddPDFText(ID, "x", Error), Error => PBEx.AddPDFImage(ID, "image.png", 0, 0, -1, -1, Error),
			Error => PBEx.SavePDF(ID, TempPath(), Error), Error => PBEx.AddPDFPage(ID, Error), Error => PBEx.ClosePDF(ID, Error),
			Error => PBEx.SetPDFFont(ID, "Arial", 10, 0, Error), Error => PBEx.ProtectPDF(ID, "u", "o", 1, 1, 1, 1, 1, 1, Error),
			Error => PBEx.GetPDFPageTotal(ID, Error), Error => PBEx.SetPDFPageSize(ID, 1, 0, Error), Error => PBEx.GetPDFPageSize(ID, Error),
			Error => PBEx.GetPDFPageOrientation(ID, Error), Error => PBEx.SetPDFPageMargin(ID, 1, 1, 1, 1, Error),
			Error => PBEx.SetPDFTextColor(ID, 0, Error)
		};
		foreach(Func<IntPtr, int> Call in Calls)
		{
			// Clearing E before each call shows that every call writes its own message.
			Marshal.WriteInt16(E, 0);
			Assert.Equal(0, Call(E));
			Assert.NotEqual("", Error());
			// A null error pointer still yields 0 without a message.
			Assert.Equal(0, Call(IntPtr.Zero));
		}
		Assert.Equal(0, PBEx.IsPDF(ID, E));
		// An ID equal to the array length is out of range.
		Assert.Equal(0, PBEx.CreatePDF(PBEx.PBIDObject.Length, IntPtr.Zero));
	}

	[Fact]
	public void LongMessagesAreCutTo120Characters()
	{
		int ID = 210;
		Assert.Equal(1, PBEx.CreatePDF(ID, E));
		// Filling the buffer with 'x' reveals how far a message writes.
		for(int i = 0; i < 4096; i += 2)
		{
			Marshal.WriteInt16(E, i, 'x');
		}
		Assert.Equal(0, PBEx.SavePDF(ID, "/missing/" + new string('a', 200) + "/file.pdf", E));
		Assert.Equal(120, Error().Length);
		// Byte 242 is character 121, just past 120 characters and their terminator, so nothing
		// beyond the terminator was written.
		Assert.Equal('x', (char)Marshal.ReadInt16(E, 242));
		Assert.Equal(0, PBEx.OpenPDF(ID + 1, "/missing/" + new string('a', 200) + "/file.pdf", "", E));
		Assert.Equal(120, Error().Length);
		Assert.Equal('x', (char)Marshal.ReadInt16(E, 242));
	}
}
