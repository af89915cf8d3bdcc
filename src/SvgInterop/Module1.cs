/*
 * Bridges unmanaged callers to the Svg library: callers pass SVG bytes as a raw address and byte
 * count, or a file name as a char pointer, and get back a GDI bitmap handle as an int. Rendering
 * parses an SvgDocument, draws it to a Bitmap and converts that to an HBITMAP. A second path hands
 * the bytes to SvgDocX, whose static methods expose groups, change group colours and return the
 * recoloured document for drawing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Svg;

internal class Module1
{
	/// <summary>
	/// Copies size bytes from the unmanaged address into a managed array, so parsing works on a
	/// private copy. The wait cursor shows while parsing runs.
	/// </summary>
	internal static SvgDocument GetSvgDocument(int dataAddr, int size)
	{
		Cursor.Current = Cursors.WaitCursor;
		byte[] array = new byte[size];
		Marshal.Copy(new IntPtr(dataAddr), array, 0, size);
		MemoryStream stream = new MemoryStream(array, 0, size);
		SvgDocument result = SvgDocument.Open<SvgDocument>(stream);
		stream.Close();
		Cursor.Current = Cursors.Default;
		return result;
	}

	internal unsafe static int svgLoadFromFile(char* strFileName)
	{
		// Reads characters until the first null, so the caller must pass a null-terminated UTF-16
		// string.
		string fileName = new string(strFileName);
		Cursor.Current = Cursors.WaitCursor;
		Bitmap bitmap = SvgDocument.Open(fileName).Draw();
		Cursor.Current = Cursors.Default;
		// GetHbitmap creates a separate GDI bitmap, so the handle stays valid after the managed
		// Bitmap is disposed. The caller owns that handle.
		IntPtr hbitmap = bitmap.GetHbitmap();
		bitmap.Dispose();
		return (int)hbitmap.ToPointer();
	}

	internal unsafe static int svgLoadFromMemory(int memAddr, int size)
	{
		SvgDocument svgDocument = GetSvgDocument(memAddr, size);
		Bitmap bitmap = svgDocument.Draw();
		IntPtr hbitmap = bitmap.GetHbitmap();
		bitmap.Dispose();
		return (int)hbitmap.ToPointer();
	}

	internal unsafe static int svgResize(int svgData, int size, int desWidth, int desHeight, int keepRatio)
	{
		SvgDocument svgDocument = GetSvgDocument(svgData, size);
		Bitmap bitmap = svgDocument.Draw();
		IntPtr hbitmap = bitmap.GetHbitmap();
		bitmap.Dispose();
		return (int)hbitmap.ToPointer();
	}

	internal static int svgLoadXDocument(int dataAddr, int size)
	{
		byte[] array = new byte[size];
		Marshal.Copy(new IntPtr(dataAddr), array, 0, size);
		MemoryStream stream = new MemoryStream(array, 0, size);
		// Replaces Globals.svgDocX with a new instance before the stream is loaded.
		Globals.svgDocX = new SvgDocX();
		SvgDocX.LoadXDoc(stream);
		stream.Close();
		// Returns 0 whenever loading does not throw.
		return 0;
	}

	internal static int svgGetTotalGroups()
	{
		return SvgDocX.GetTotalGroups();
	}

	internal static void svgGetGroupData(int desBuffer, int index, int size)
	{
		SvgDocX.GetGroupData(new IntPtr(desBuffer), index, size);
	}

	internal static void svgChangeGroupColor(int groupData)
	{
		SvgDocX.ChangeGroupColor(new IntPtr(groupData));
	}

	internal unsafe static int svgLoadColorChangedBmp()
	{
		SvgDocument colorChangedDocument = SvgDocX.GetColorChangedDocument();
		Bitmap bitmap = colorChangedDocument.Draw();
		IntPtr hbitmap = bitmap.GetHbitmap();
		bitmap.Dispose();
		return (int)hbitmap.ToPointer();
	}

	internal unsafe static int svgResizeColorChangedBmp(int desWidth, int desHeight, int keepRatio)
	{
		SvgDocument colorChangedDocument = SvgDocX.GetColorChangedDocument();
		Bitmap bitmap = colorChangedDocument.Draw();
		IntPtr hbitmap = bitmap.GetHbitmap();
		bitmap.Dispose();
		return (int)hbitmap.ToPointer();
	}
}
