/*
 * Provides a handle-based PDF API over PdfSharp. Every public entry point takes an integer ID that
 * indexes a shared static table of document slots. A caller creates or opens a document into a
 * slot, then sets metadata, font, color, margins, page size and protection, and draws text or
 * images onto that slot's current page. It then saves, and finally closes the slot to free it.
 * Passing -1 as the ID to CreatePDF or OpenPDF picks the first free slot from 1 upward and returns
 * it. The public methods other than Dummy catch their own exceptions and return 0 on failure, and
 * the catch blocks write a shortened UTF-16 message into the caller's buffer when the pointer is
 * non-zero.
 */
using System;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;

/// <summary>
/// All members are static, so the slot table, the resolve handler subscription and the constants
/// are shared by every caller in the AppDomain.
/// </summary>
class PBEx
{
	/// <summary>
	/// Slot table whose index is the handle. With 1000 entries the valid IDs are 0 to 999, and any
	/// other ID makes the indexing throw, which each method catches and reports as 0. Slot 0 is
	/// used only when a caller passes 0 explicitly, because the -1 scan starts at 1.
	/// </summary>
	public static PBIDObjectData[] PBIDObject = new PBIDObjectData[1000];

	/// <summary>
	/// Per-document state: the document, the page that drawing and page-size calls act on, and the
	/// font, brush and margins that AddPDFText reads. A fresh object starts with zero margins. When
	/// CreatePDF or OpenPDF reuses an existing object in the slot, margins keep their earlier
	/// values because neither helper sets them.
	/// </summary>
	public class PBIDObjectData
	{
		public PdfSharp.Pdf.PdfDocument PDF;
		/// <summary>
		/// Current page: set to the single new page on create, to the last page on open, and to the
		/// newly appended page by AddPDFPage.
		/// </summary>
		public PdfSharp.Pdf.PdfPage Page;
		public PdfSharp.Drawing.XFont Font;

		/// <summary>
		/// Margins are in points, since AddPDFText subtracts them from Page.Width.Point and
		/// Page.Height.Point.
		/// </summary>
		public int PageMargin_Top;
		public int PageMargin_Right;
		public int PageMargin_Bottom;
		public int PageMargin_Left;

		/// <summary>
		/// Brush used only for text. CreatePDF and OpenPDF reset it to black, and SetPDFTextColor
		/// replaces it.
		/// </summary>
		public PdfSharp.Drawing.XBrush Color;

		/// <summary>
		/// Runs once, before the first PBIDObjectData is created, and installs a global fallback
		/// font resolver, so XFont construction (such as the Arial default) has a resolver to fall
		/// back on.
		/// </summary>
		static PBIDObjectData()
		{
			PdfSharp.Fonts.GlobalFontSettings.FallbackFontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();
		}
	}

	/// <summary>
	/// Bit flags that callers OR together into SetPDFFont's FontStyle argument. Normal means no bit
	/// is set, and only these four bits are tested.
	/// </summary>
	public const int PBEx_PDF_Font_Normal = 0;
	public const int PBEx_PDF_Font_Bold = 256;
	public const int PBEx_PDF_Font_Italic = 512;
	public const int PBEx_PDF_Font_Strikeout = 8;
	public const int PBEx_PDF_Font_Underline = 4;

	/// <summary>
	/// Orientation codes shared by SetPDFPageSize and GetPDFPageOrientation.
	/// </summary>
	public const int PBEx_PDF_PageOrientation_Portrait = 0;
	public const int PBEx_PDF_PageOrientation_Landscape = 1;

     /// <summary>
     /// Page-size codes 1 to 18, mapped one-to-one to PdfSharp.PageSize values in both
     /// SetPDFPageSize and GetPDFPageSize. No size uses 0, which lets GetPDFPageSize return 0 for
     /// "no match or error".
     /// </summary>
     public const int PBEx_PDF_PageSize_A0 = 1;
     public const int PBEx_PDF_PageSize_A1 = 2;
     public const int PBEx_PDF_PageSize_A2 = 3;
     public const int PBEx_PDF_PageSize_A3 = 4;
     public const int PBEx_PDF_PageSize_A4 = 5;
     public const int PBEx_PDF_PageSize_A5 = 6;
     public const int PBEx_PDF_PageSize_B0 = 7;
     public const int PBEx_PDF_PageSize_B1 = 8;
     public const int PBEx_PDF_PageSize_B2 = 9;
     public const int PBEx_PDF_PageSize_B3 = 10;
     public const int PBEx_PDF_PageSize_B4 = 11;
     public const int PBEx_PDF_PageSize_B5 = 12;
     public const int PBEx_PDF_PageSize_RA0 = 13;
     public const int PBEx_PDF_PageSize_RA1 = 14;
     public const int PBEx_PDF_PageSize_RA2 = 15;
     public const int PBEx_PDF_PageSize_RA3 = 16;
     public const int PBEx_PDF_PageSize_RA4 = 17;
     public const int PBEx_PDF_PageSize_RA5 = 18;



	/// <summary>
	/// Serves PdfSharp and PdfSharp.Charting from resources embedded in this assembly, and returns
	/// null for any other name so the runtime's normal resolution continues. The simple name is the
	/// text before the first comma of the display name, so "PdfSharp, Version=..., Culture=neutral"
	/// yields "PdfSharp". A name with no comma makes IndexOf return -1, and Substring then throws.
	/// </summary>
	private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
	{
		if (args.Name.Substring(0, args.Name.IndexOf(",")) == "PdfSharp")
		{
			using System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PBEx.PdfSharp.dll");
			// Reads the resource into a byte array and loads the assembly from memory, so the
			// loaded assembly has no file location.
			byte[] ba = new byte[stream.Length];
			stream.Read(ba, 0, ba.Length);
			return Assembly.Load(ba);
		}
		if (args.Name.Substring(0, args.Name.IndexOf(",")) == "PdfSharp.Charting")
		{
			using System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PBEx.PdfSharp.Charting.dll");
			byte[] ba = new byte[stream.Length];
			stream.Read(ba, 0, ba.Length);
			return Assembly.Load(ba);
		}
		return null;
	}


	/// <summary>
	/// Returns the constant 1 without touching the slot table or any PdfSharp type.
	/// </summary>
	public static int Dummy()
	{
		return 1;
	}

	/// <summary>
	/// Builds a document with one blank page in slot ID. It creates the slot object if the slot is
	/// empty, and otherwise replaces that object's document, page, font and color while keeping its
	/// margins. Instead of throwing, it returns "NoError" or "Error: " plus the exception text, and
	/// CreatePDF checks that prefix. An ID of -1 or 1000 and above ends in the catch.
	/// </summary>
	public static string _CreatePDF(int ID)
	{
		string Output = "";

		try
		{
			if(PBIDObject[ID] == null)
			{
				PBIDObject[ID] = new PBIDObjectData();
			}
			PBIDObject[ID].PDF = new PdfSharp.Pdf.PdfDocument();
			PBIDObject[ID].Page = PBIDObject[ID].PDF.AddPage();

			// Default font is Arial 20 regular. Resolving it can go through the fallback resolver
			// installed by the static constructor.
			PBIDObject[ID].Font = new PdfSharp.Drawing.XFont("Arial", 20, PdfSharp.Drawing.XFontStyleEx.Regular);
			PBIDObject[ID].Color = PdfSharp.Drawing.XBrushes.Black;
			Output = "NoError";
		}
		catch(Exception e)
		{
			Output = "Error: " + e.Message;
		}

		return Output;
	}

	/// <summary>
	/// Returns the chosen ID when -1 was passed and a free slot was found, 1 when the caller
	/// supplied the ID, and 0 on failure. If slots 1 to 999 are all occupied, ID stays -1, the
	/// helper's indexing fails, and 0 is returned with the message.
	/// </summary>
	public static int CreatePDF(int ID, IntPtr ErrorOutput)
	{
		try
		{
			AppDomain currentDomain = AppDomain.CurrentDomain;
			// Removing before adding keeps one subscription however often CreatePDF or OpenPDF
			// run. Removing an absent handler does nothing, and delegates to the same static
			// method compare equal.
			currentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
			currentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

			string TempString = "";
			bool NewInstance = false;

			if(ID == -1)
			{
				// Because the scan starts at 1, an auto-assigned ID is never 0, which keeps 0
				// unambiguous as the failure result. Example: with slots 1 and 2 occupied and slot
				// 3 empty, the call returns 3.
				for(int i = 1; i < PBIDObject.Length; i++)
				{
					if(PBIDObject[i] == null)
					{	
						ID = i;
						NewInstance = true;
						break;
					}
				}
			}

			TempString = _CreatePDF(ID);

			// "NoError" has 7 characters, so Substring(0, 6) stays in range for both possible
			// helper results. On this path the whole helper string, "Error: " prefix included, is
			// copied to ErrorOutput.
			if(TempString.Substring(0, 6) == "Error:")
			{
				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
				return 0;
			}
			else
			{
				if(NewInstance)
				{
					return ID;
				}
				else
				{
					return 1;
				}
			}


		}
		catch (Exception e)
		{
			// Messages are cut to 120 characters. With the NUL terminator that is at most 121
			// UTF-16 units, or 242 bytes, which is the most this block writes into ErrorOutput. A
			// zero pointer skips the copy, so a caller can pass zero to ignore messages.
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}

	/// <summary>
	/// Sets the document's Info title. The slot must hold a document, otherwise the member access
	/// throws and 0 is returned.
	/// </summary>
	public static int SetPDFTitle(int ID, [MarshalAs(UnmanagedType.LPWStr)] string Title, IntPtr ErrorOutput)
	{
		try
		{
			PBIDObject[ID].PDF.Info.Title = Title;
			return 1;
		}
		catch (Exception e)
		{
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}

	/// <summary>
	/// Same pattern as SetPDFTitle, for the Info author entry.
	/// </summary>
	public static int SetPDFAuthor(int ID, [MarshalAs(UnmanagedType.LPWStr)] string Author, IntPtr ErrorOutput)
	{
		try
		{
			PBIDObject[ID].PDF.Info.Author = Author;
			return 1;
		}
		catch (Exception e)
		{
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}

	/// <summary>
	/// Same pattern as SetPDFTitle, for the Info subject entry.
	/// </summary>
	public static int SetPDFSubject(int ID, [MarshalAs(UnmanagedType.LPWStr)] string Subject, IntPtr ErrorOutput)
	{
		try
		{
			PBIDObject[ID].PDF.Info.Subject = Subject;
			return 1;
		}
		catch (Exception e)
		{
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}

	/// <summary>
	/// Same pattern as SetPDFTitle, for the Info keywords entry.
	/// </summary>
	public static int SetPDFKeywords(int ID, [MarshalAs(UnmanagedType.LPWStr)] string Keywords, IntPtr ErrorOutput)
	{
		try
		{
			PBIDObject[ID].PDF.Info.Keywords = Keywords;
			return 1;
		}
		catch (Exception e)
		{
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}

	/// <summary>
	/// Same pattern as SetPDFTitle, for the Info creator entry.
	/// </summary>
	public static int SetPDFCreator(int ID, [MarshalAs(UnmanagedType.LPWStr)] string Creator, IntPtr ErrorOutput)
	{
		try
		{
			PBIDObject[ID].PDF.Info.Creator = Creator;
			return 1;
		}
		catch (Exception e)
		{
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}

	/// <summary>
	/// Copies the title into Output as UTF-16 followed by a NUL, which takes (length + 1) × 2
	/// bytes, so a 10-character title writes 22 bytes. A null title concatenates as an empty
	/// string, so only the 2-byte terminator is written.
	/// </summary>
	public static int GetPDFTitle(int ID, IntPtr Output, IntPtr ErrorOutput)
	{
		try
		{
			byte[] TempByte = Encoding.Unicode.GetBytes(PBIDObject[ID].PDF.Info.Title + "\0");
			Marshal.Copy(TempByte, 0, Output, TempByte.Length);

			return 1;
		}
		catch (Exception e)
		{
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}

	/// <summary>
	/// Same copy rule and byte count as GetPDFTitle, for the author.
	/// </summary>
	public static int GetPDFAuthor(int ID, IntPtr Output, IntPtr ErrorOutput)
	{
		try
		{
			byte[] TempByte = Encoding.Unicode.GetBytes(PBIDObject[ID].PDF.Info.Author + "\0");
			Marshal.Copy(TempByte, 0, Output, TempByte.Length);

			return 1;
		}
		catch (Exception e)
		{
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}

	/// <summary>
	/// Same copy rule and byte count as GetPDFTitle, for the subject.
	/// </summary>
	public static int GetPDFSubject(int ID, IntPtr Output, IntPtr ErrorOutput)
	{
		try
		{
			byte[] TempByte = Encoding.Unicode.GetBytes(PBIDObject[ID].PDF.Info.Subject + "\0");
			Marshal.Copy(TempByte, 0, Output, TempByte.Length);

			return 1;
		}
		catch (Exception e)
		{
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}

	/// <summary>
	/// Same copy rule and byte count as GetPDFTitle, for the keywords.
	/// </summary>
	public static int GetPDFKeywords(int ID, IntPtr Output, IntPtr ErrorOutput)
	{
		try
		{
			byte[] TempByte = Encoding.Unicode.GetBytes(PBIDObject[ID].PDF.Info.Keywords  + "\0");
			Marshal.Copy(TempByte, 0, Output, TempByte.Length);

			return 1;
		}
		catch (Exception e)
		{
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}

	/// <summary>
	/// Same copy rule and byte count as GetPDFTitle, for the creator.
	/// </summary>
	public static int GetPDFCreator(int ID, IntPtr Output, IntPtr ErrorOutput)
	{
		try
		{
			byte[] TempByte = Encoding.Unicode.GetBytes(PBIDObject[ID].PDF.Info.Creator  + "\0");
			Marshal.Copy(TempByte, 0, Output, TempByte.Length);

			return 1;
		}
		catch (Exception e)
		{
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}

	/// <summary>
	/// Opens a new XGraphics on the current page for each call and disposes it when the method
	/// exits. Text is laid out in the box inside the margins. Example: on a 595-point-wide page
	/// with left margin 50 and right margin 40, the box starts at x = 50 and is 595 − 90 = 505
	/// wide. No position is carried between calls, so each call starts again at the box's top-left
	/// corner.
	/// </summary>
	public static int AddPDFText(int ID, [MarshalAs(UnmanagedType.LPWStr)] string Text, IntPtr ErrorOutput)
	{
		try
		{
			using XGraphics Graphic = XGraphics.FromPdfPage(PBIDObject[ID].Page);
			// XTextFormatter breaks the string into lines that fit the rectangle's width.
			XTextFormatter Formatter = new XTextFormatter(Graphic);

			Formatter.DrawString(Text, PBIDObject[ID].Font, PBIDObject[ID].Color, new XRect(PBIDObject[ID].PageMargin_Left, PBIDObject[ID].PageMargin_Top, PBIDObject[ID].Page.Width.Point - (PBIDObject[ID].PageMargin_Right + PBIDObject[ID].PageMargin_Left), PBIDObject[ID].Page.Height.Point - (PBIDObject[ID].PageMargin_Bottom + PBIDObject[ID].PageMargin_Top)), XStringFormats.TopLeft);

			return 1;
		}
		catch (Exception e)
		{
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}

	/// <summary>
	/// A Width or Height of -1 means "derive it". With both set to -1, the image is drawn with the
	/// overload that takes no size. With one set to -1, the missing side is scaled to keep the
	/// pixel aspect ratio. With neither set to -1, the image is drawn at exactly Width × Height,
	/// and X and Y give its top-left corner.
	/// </summary>
	public static int AddPDFImage(int ID, [MarshalAs(UnmanagedType.LPWStr)] string Path, int X, int Y, int Width, int Height, IntPtr ErrorOutput)
	{
		try
		{
			using XGraphics Graphic = XGraphics.FromPdfPage(PBIDObject[ID].Page);
			using PdfSharp.Drawing.XImage ImageFile = PdfSharp.Drawing.XImage.FromFile(Path);

			int realWidth = 0;
			int realHeight = 0;

			if(Width == -1)
			{
				realWidth = ImageFile.PixelWidth;
			}
			else
			{
				realWidth = Width;
			}

			if(Height == -1)
			{
				realHeight = ImageFile.PixelHeight;
			}
			else
			{
				realHeight = Height;
			}

			// Integer division truncates: an 800×600 image with Height 100 gets width 800 × 100 /
			// 600 = 133.
			if((Width == -1) && (Height != -1))
			{
				realWidth = (ImageFile.PixelWidth * realHeight) / ImageFile.PixelHeight;
			}

			// Example: an 800×600 image with Width 400 gets height 600 × 400 / 800 = 300.
			if((Width != -1) && (Height == -1))
			{
				realHeight = (ImageFile.PixelHeight * realWidth) / ImageFile.PixelWidth;
			}



			if((Width == -1) && (Height == -1))
			{
				// The computed realWidth and realHeight are not passed here; the overload without
				// a size decides the drawn size.
				Graphic.DrawImage(ImageFile, X, Y);
			}
			else
			{
				Graphic.DrawImage(ImageFile, X, Y, realWidth, realHeight);
			}

			return 1;
		}
		catch (Exception e)
		{
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}

	/// <summary>
	/// Writes the document to Path. The slot stays in the table afterwards, and ClosePDF is what
	/// frees it.
	/// </summary>
	public static int SavePDF(int ID, [MarshalAs(UnmanagedType.LPWStr)] string Path, IntPtr ErrorOutput)
	{
		try
		{
			PBIDObject[ID].PDF.Save(Path);
			return 1;
		}
		catch (Exception e)
		{
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}
	
	/// <summary>
	/// Appends a page and makes it current, so later text, image, size and orientation calls act on
	/// it. This code copies nothing from the previous page.
	/// </summary>
	public static int AddPDFPage(int ID, IntPtr ErrorOutput)
	{
		try
		{
			PBIDObject[ID].Page = PBIDObject[ID].PDF.AddPage();	
			return 1;
		}
		catch (Exception e)
		{
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}

	/// <summary>
	/// Releases the document and empties the slot so the -1 scan can hand it out again. Nothing
	/// here writes a file, so SavePDF has to come first. Calling this on an empty slot throws
	/// internally and returns 0.
	/// </summary>
	public static int ClosePDF(int ID, IntPtr ErrorOutput)
	{
		try
		{
			PBIDObject[ID].PDF.Close();
			PBIDObject[ID].PDF.Dispose();
			PBIDObject[ID].PDF = null;
			PBIDObject[ID] = null;

			return 1;
		}
		catch (Exception e)
		{
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}

	/// <summary>
	/// Returns 1 only when the slot exists and holds a document. Empty slots, closed slots and,
	/// through the catch, out-of-range IDs all give 0.
	/// </summary>
	public static int IsPDF(int ID, IntPtr ErrorOutput)
	{
		try
		{
			if(PBIDObject[ID] == null)
			{
				return 0;
			}

			if(PBIDObject[ID].PDF == null)
			{
				return 0;
			}

			return 1;
		}
		catch (Exception e)
		{
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}

	/// <summary>
	/// Builds the style from the flag bits. Example: FontStyle 260 (256 | 4) yields Bold |
	/// Underline, and 0 stays Regular. Bits other than the four tested are ignored. The new font
	/// affects only later AddPDFText calls.
	/// </summary>
	public static int SetPDFFont(int ID, [MarshalAs(UnmanagedType.LPWStr)] string FontName, int FontSize, int FontStyle, IntPtr ErrorOutput)
	{
		try
		{
			PdfSharp.Drawing.XFontStyleEx TempFontStyle = PdfSharp.Drawing.XFontStyleEx.Regular;

			if((FontStyle & PBEx_PDF_Font_Bold) == PBEx_PDF_Font_Bold)
			{
				TempFontStyle |= PdfSharp.Drawing.XFontStyleEx.Bold;
			}

			if((FontStyle & PBEx_PDF_Font_Italic) == PBEx_PDF_Font_Italic)
			{
				TempFontStyle |= PdfSharp.Drawing.XFontStyleEx.Italic;
			}

			if((FontStyle & PBEx_PDF_Font_Strikeout) == PBEx_PDF_Font_Strikeout)
			{
				TempFontStyle |= PdfSharp.Drawing.XFontStyleEx.Strikeout;
			}

			if((FontStyle & PBEx_PDF_Font_Underline) == PBEx_PDF_Font_Underline)
			{
				TempFontStyle |= PdfSharp.Drawing.XFontStyleEx.Underline;
			}

			PBIDObject[ID].Font = new PdfSharp.Drawing.XFont(FontName, FontSize, TempFontStyle);

			return 1;
		}
		catch (Exception e)
		{
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}

	/// <summary>
	/// Grants each permission only when its argument is exactly 1; 0, 2 or -1 all deny it. The
	/// passwords and flags are stored on the document's security settings, which SavePDF then
	/// writes along with the document.
	/// </summary>
	public static int ProtectPDF(int ID, [MarshalAs(UnmanagedType.LPWStr)] string UserPassword, [MarshalAs(UnmanagedType.LPWStr)] string OwnerPassword, int PermissionForExtract, int PermissionForModification, int PermissionForFormFill, int PermissionForAnnotation, int PermissionForPrint, int PermissionForPrintFullQuality, IntPtr ErrorOutput)
	{
		try
		{
			PdfSharp.Pdf.Security.PdfSecuritySettings SecSetting = PBIDObject[ID].PDF.SecuritySettings;
			SecSetting.UserPassword = UserPassword;
			SecSetting.OwnerPassword = OwnerPassword;

			if(PermissionForExtract == 1)
			{
				SecSetting.PermitExtractContent = true;
			}
			else
			{
				SecSetting.PermitExtractContent = false;
			}

			if(PermissionForModification == 1)
			{
				SecSetting.PermitModifyDocument = true;
			}
			else
			{
				SecSetting.PermitModifyDocument = false;
			}

			if(PermissionForFormFill == 1)
			{
				SecSetting.PermitFormsFill = true;
			}
			else
			{
				SecSetting.PermitFormsFill = false;
			}

			if(PermissionForAnnotation == 1)
			{
				SecSetting.PermitAnnotations = true;
			}
			else
			{
				SecSetting.PermitAnnotations = false;
			}

			if(PermissionForPrint == 1)
			{
				SecSetting.PermitPrint = true;
			}
			else
			{
				SecSetting.PermitPrint = false;
			}

			if(PermissionForPrintFullQuality == 1)
			{
				SecSetting.PermitFullQualityPrint = true;
			}
			else
			{
				SecSetting.PermitFullQualityPrint = false;
			}

			return 1;
		}
		catch (Exception e)
		{
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}

	/// <summary>
	/// Loads an existing file into slot ID and makes its last page current, so drawing continues on
	/// the end of the document. A file with no pages makes Pages[Count - 1] throw, which the catch
	/// turns into an error string. Font and color are reset to Arial 20 black, as in _CreatePDF.
	/// </summary>
	public static string _OpenPDF(int ID, string Path, string Password)
	{
		string Output = "";

		try
		{
			if(PBIDObject[ID] == null)
			{
				PBIDObject[ID] = new PBIDObjectData();
			}
			PBIDObject[ID].PDF = PdfSharp.Pdf.IO.PdfReader.Open(Path, Password);
			PBIDObject[ID].Page = PBIDObject[ID].PDF.Pages[PBIDObject[ID].PDF.Pages.Count - 1];
			PBIDObject[ID].Font = new PdfSharp.Drawing.XFont("Arial", 20, PdfSharp.Drawing.XFontStyleEx.Regular);
			PBIDObject[ID].Color = PdfSharp.Drawing.XBrushes.Black;
			Output = "NoError";
		}
		catch(Exception e)
		{
			Output = "Error: " + e.Message;
		}

		return Output;
	}

	/// <summary>
	/// Uses the same slot selection and return codes as CreatePDF, and passes Password through to
	/// PdfReader. Before copying, the error string is cut to 120 characters, and that count
	/// includes the "Error: " prefix.
	/// </summary>
	public static int OpenPDF(int ID, [MarshalAs(UnmanagedType.LPWStr)] string Path, [MarshalAs(UnmanagedType.LPWStr)] string Password, IntPtr ErrorOutput)
	{
		try
		{
			AppDomain currentDomain = AppDomain.CurrentDomain;
			currentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
			currentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

			string TempString = "";
			bool NewInstance = false;

			if(ID == -1)
			{
				for(int i = 1; i < PBIDObject.Length; i++)
				{
					if(PBIDObject[i] == null)
					{	
						ID = i;
						NewInstance = true;
						break;
					}
				}
			}

			TempString = _OpenPDF(ID, Path, Password);

			if(TempString.Substring(0, 6) == "Error:")
			{
				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
				return 0;
			}
			else
			{
				if(NewInstance)
				{
					return ID;
				}
				else
				{
					return 1;
				}
			}
		}
		catch (Exception e)
		{
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}

	/// <summary>
	/// Returns the page count directly. Because a failure also returns 0, a zero result can be told
	/// apart only through the text in ErrorOutput.
	/// </summary>
	public static int GetPDFPageTotal(int ID, IntPtr ErrorOutput)
	{
		try
		{
			return PBIDObject[ID].PDF.Pages.Count;
		}
		catch (Exception e)
		{
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}

     /// <summary>
     /// Changes only the current page. An unknown size code falls back to A4. Orientation values
     /// other than 0 and 1 leave the page's orientation as it was.
     /// </summary>
     public static int SetPDFPageSize(int ID, int Size, int Orientation, IntPtr ErrorOutput)
	{
		try
		{
               if(Size == PBEx_PDF_PageSize_A0)
               {
                    PBIDObject[ID].Page.Size = PdfSharp.PageSize.A0;
               }
               else if(Size == PBEx_PDF_PageSize_A1)
               {
                    PBIDObject[ID].Page.Size = PdfSharp.PageSize.A1;
               }
               else if(Size == PBEx_PDF_PageSize_A2)
               {
                    PBIDObject[ID].Page.Size = PdfSharp.PageSize.A2;
               }
               else if(Size == PBEx_PDF_PageSize_A3)
               {
                    PBIDObject[ID].Page.Size = PdfSharp.PageSize.A3;
               }
               else if(Size == PBEx_PDF_PageSize_A4)
               {
                    PBIDObject[ID].Page.Size = PdfSharp.PageSize.A4;
               }
               else if(Size == PBEx_PDF_PageSize_A5)
               {
                    PBIDObject[ID].Page.Size = PdfSharp.PageSize.A5;
               }
               else if(Size == PBEx_PDF_PageSize_B0)
               {
                    PBIDObject[ID].Page.Size = PdfSharp.PageSize.B0;
               }
               else if(Size == PBEx_PDF_PageSize_B1)
               {
                    PBIDObject[ID].Page.Size = PdfSharp.PageSize.B1;
               }
               else if(Size == PBEx_PDF_PageSize_B2)
               {
                    PBIDObject[ID].Page.Size = PdfSharp.PageSize.B2;
               }
               else if(Size == PBEx_PDF_PageSize_B3)
               {
                    PBIDObject[ID].Page.Size = PdfSharp.PageSize.B3;
               }
               else if(Size == PBEx_PDF_PageSize_B4)
               {
                    PBIDObject[ID].Page.Size = PdfSharp.PageSize.B4;
               }
               else if(Size == PBEx_PDF_PageSize_B5)
               {
                    PBIDObject[ID].Page.Size = PdfSharp.PageSize.B5;
               }
               else if(Size == PBEx_PDF_PageSize_RA0)
               {
                    PBIDObject[ID].Page.Size = PdfSharp.PageSize.RA0;
               }
               else if(Size == PBEx_PDF_PageSize_RA1)
               {
                    PBIDObject[ID].Page.Size = PdfSharp.PageSize.RA1;
               }
               else if(Size == PBEx_PDF_PageSize_RA2)
               {
                    PBIDObject[ID].Page.Size = PdfSharp.PageSize.RA2;
               }
               else if(Size == PBEx_PDF_PageSize_RA3)
               {
                    PBIDObject[ID].Page.Size = PdfSharp.PageSize.RA3;
               }
               else if(Size == PBEx_PDF_PageSize_RA4)
               {
                    PBIDObject[ID].Page.Size = PdfSharp.PageSize.RA4;
               }
               else if(Size == PBEx_PDF_PageSize_RA5)
               {
                    PBIDObject[ID].Page.Size = PdfSharp.PageSize.RA5;
               }
               else
               {
                    PBIDObject[ID].Page.Size = PdfSharp.PageSize.A4;
               }

               if(Orientation == PBEx_PDF_PageOrientation_Portrait)
               {
                    PBIDObject[ID].Page.Orientation = PdfSharp.PageOrientation.Portrait;
               }
               else if(Orientation == PBEx_PDF_PageOrientation_Landscape)
               {
                    PBIDObject[ID].Page.Orientation = PdfSharp.PageOrientation.Landscape;
               }

			return 1;
		}
		catch (Exception e)
		{
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}

	/// <summary>
	/// Matches the page against a standard size within 1 point on each axis, and also accepts the
	/// swapped pair so landscape pages match. Example: A4 is about 595 × 842 points, so a page of
	/// 842 × 595 fails the first comparison and passes the second.
	/// </summary>
	private static bool IsPageSize(PdfSharp.Pdf.PdfPage Page, PdfSharp.PageSize Size)
	{
		XSize TempSize = PdfSharp.PageSizeConverter.ToSize(Size);
		double TempWidth = Page.Width.Point;
		double TempHeight = Page.Height.Point;

		return (Math.Abs(TempWidth - TempSize.Width) < 1 && Math.Abs(TempHeight - TempSize.Height) < 1) || (Math.Abs(TempWidth - TempSize.Height) < 1 && Math.Abs(TempHeight - TempSize.Width) < 1);
	}

     /// <summary>
     /// Tests the sizes in code order and returns the first match. It returns 0 when nothing fits
     /// within the 1-point tolerance, such as a custom size, and also on error.
     /// </summary>
     public static int GetPDFPageSize(int ID, IntPtr ErrorOutput)
	{
		try
		{
               if(IsPageSize(PBIDObject[ID].Page, PdfSharp.PageSize.A0))
               {
                    return PBEx_PDF_PageSize_A0;
               }
               else if(IsPageSize(PBIDObject[ID].Page, PdfSharp.PageSize.A1))
               {
                    return PBEx_PDF_PageSize_A1;
               }
               else if(IsPageSize(PBIDObject[ID].Page, PdfSharp.PageSize.A2))
               {
                    return PBEx_PDF_PageSize_A2;
               }
               else if(IsPageSize(PBIDObject[ID].Page, PdfSharp.PageSize.A3))
               {
                    return PBEx_PDF_PageSize_A3;
               }
               else if(IsPageSize(PBIDObject[ID].Page, PdfSharp.PageSize.A4))
               {
                    return PBEx_PDF_PageSize_A4;
               }
               else if(IsPageSize(PBIDObject[ID].Page, PdfSharp.PageSize.A5))
               {
                    return PBEx_PDF_PageSize_A5;
               }
               else if(IsPageSize(PBIDObject[ID].Page, PdfSharp.PageSize.B0))
               {
                    return PBEx_PDF_PageSize_B0;
               }
               else if(IsPageSize(PBIDObject[ID].Page, PdfSharp.PageSize.B1))
               {
                    return PBEx_PDF_PageSize_B1;
               }
               else if(IsPageSize(PBIDObject[ID].Page, PdfSharp.PageSize.B2))
               {
                    return PBEx_PDF_PageSize_B2;
               }
               else if(IsPageSize(PBIDObject[ID].Page, PdfSharp.PageSize.B3))
               {
                    return PBEx_PDF_PageSize_B3;
               }
               else if(IsPageSize(PBIDObject[ID].Page, PdfSharp.PageSize.B4))
               {
                    return PBEx_PDF_PageSize_B4;
               }
               else if(IsPageSize(PBIDObject[ID].Page, PdfSharp.PageSize.B5))
               {
                    return PBEx_PDF_PageSize_B5;
               }
               else if(IsPageSize(PBIDObject[ID].Page, PdfSharp.PageSize.RA0))
               {
                    return PBEx_PDF_PageSize_RA0;
               }
               else if(IsPageSize(PBIDObject[ID].Page, PdfSharp.PageSize.RA1))
               {
                    return PBEx_PDF_PageSize_RA1;
               }
               else if(IsPageSize(PBIDObject[ID].Page, PdfSharp.PageSize.RA2))
               {
                    return PBEx_PDF_PageSize_RA2;
               }
               else if(IsPageSize(PBIDObject[ID].Page, PdfSharp.PageSize.RA3))
               {
                    return PBEx_PDF_PageSize_RA3;
               }
               else if(IsPageSize(PBIDObject[ID].Page, PdfSharp.PageSize.RA4))
               {
                    return PBEx_PDF_PageSize_RA4;
               }
               else if(IsPageSize(PBIDObject[ID].Page, PdfSharp.PageSize.RA5))
               {
                    return PBEx_PDF_PageSize_RA5;
               }

               return 0;
		}
		catch (Exception e)
		{
			// Same 120-character cut and optional copy as the other catch blocks.
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}

     /// <summary>
     /// Returns 0 for portrait, for any other orientation value and on error; only landscape
     /// returns 1.
     /// </summary>
     public static int GetPDFPageOrientation(int ID, IntPtr ErrorOutput)
	{
		try
		{
               if(PBIDObject[ID].Page.Orientation == PdfSharp.PageOrientation.Portrait)
               {
                    return PBEx_PDF_PageOrientation_Portrait;
               }
               else if(PBIDObject[ID].Page.Orientation == PdfSharp.PageOrientation.Landscape)
               {
                    return PBEx_PDF_PageOrientation_Landscape;
               }

			return 0;
		}
		catch (Exception e)
		{
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}

	/// <summary>
	/// Stores the margins on the slot rather than on a page, so they apply to every later
	/// AddPDFText call on any page. Values are stored as given. If the left and right margins add
	/// up to more than the page width, AddPDFText gets a negative box width.
	/// </summary>
	public static int SetPDFPageMargin(int ID, int Top, int Right, int Bottom, int Left, IntPtr ErrorOutput)
	{
		try
		{
			PBIDObject[ID].PageMargin_Top = Top;
			PBIDObject[ID].PageMargin_Right = Right;
			PBIDObject[ID].PageMargin_Bottom = Bottom;
			PBIDObject[ID].PageMargin_Left = Left;

			return 1;
		}
		catch (Exception e)
		{
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}

	/// <summary>
	/// Reads the integer as 0xAARRGGBB and then swaps the red and blue bytes when building the
	/// brush, so the lowest byte becomes red and the third byte becomes blue. Example: 0x00FF8040
	/// gives a brush with R = 0x40, G = 0x80 and B = 0xFF. Alpha is the top byte, read through
	/// System.Drawing.Color.
	/// </summary>
	public static int SetPDFTextColor(int ID, int Color, IntPtr ErrorOutput)
	{
		try
		{
			byte R = PdfSharp.Drawing.XColor.FromArgb(Color).R;
			byte G = PdfSharp.Drawing.XColor.FromArgb(Color).G;
			byte B = PdfSharp.Drawing.XColor.FromArgb(Color).B;
			int A = System.Drawing.Color.FromArgb(Color).A;

			PBIDObject[ID].Color = new PdfSharp.Drawing.XSolidBrush(XColor.FromArgb(A, B, G, R));

			return 1;
		}
		catch (Exception e)
		{
			if(ErrorOutput != IntPtr.Zero)
			{
				string TempString = e.Message;

				if(TempString.Length > 120)
				{
					TempString = TempString.Substring(0, 120);
				}

				byte[] TempByte = Encoding.Unicode.GetBytes(TempString + "\0");
				Marshal.Copy(TempByte, 0, ErrorOutput, TempByte.Length);
			}
			return 0;
		}
	}
}
