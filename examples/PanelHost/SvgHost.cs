/*
 * Calls the Module1 SVG functions on one file in turn: load by path, load and resize from a copy
 * of the bytes, list the groups of the loaded document, recolour one group, then fetch the
 * recoloured bitmap and a resized one, printing each result.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Svg;

namespace PanelHost
{
    /// <summary>The SVG part of the host: jobs S1 to S5 on one file.</summary>
    static class SvgHost
    {
        internal static unsafe int Run(string file, string group, string rgb)
        {
            // fixed pins the path string so its char pointer stays valid during the call.
            fixed (char* name = file)
                Console.WriteLine("svgLoadFromFile: handle " + Module1.svgLoadFromFile(name));

            byte[] bytes = File.ReadAllBytes(file);
            // Module1 takes addresses as int, so the copy's address is cast.
            int addr = (int)HostMemory.Copy(bytes);
            Console.WriteLine("svgLoadFromMemory: handle " + Module1.svgLoadFromMemory(addr, bytes.Length));
            Console.WriteLine("svgResize: handle " + Module1.svgResize(addr, bytes.Length, 100, 100, 1));

            Module1.svgLoadXDocument(addr, bytes.Length);
            int total = Module1.svgGetTotalGroups();
            Console.WriteLine("svgGetTotalGroups: " + total);
            int size = Marshal.SizeOf(typeof(SvgDocX.svgGroup));
            // One svgGroup-sized buffer is reused for every group read and then for the colour
            // change.
            IntPtr buffer = HostMemory.Alloc(size);
            for (int i = 0; i < total; i++)
            {
                Module1.svgGetGroupData((int)buffer, i, size);
                var g = (SvgDocX.svgGroup)Marshal.PtrToStructure(buffer, typeof(SvgDocX.svgGroup));
                Console.WriteLine("  group " + i + ": " + g.strName + " (size " + g.size + ")");
            }

            // A COLORREF holds 0x00BBGGRR.
            int rrggbb = int.Parse(rgb, NumberStyles.HexNumber);
            // Red and blue swap places: FF8000 becomes 0x0080FF.
            var change = new SvgDocX.svgGroup { strName = group, ColorType = 1, CustumColor = (rrggbb >> 16) | (rrggbb & 0xFF00) | ((rrggbb & 0xFF) << 16) };
            Marshal.StructureToPtr(change, buffer, false);
            // A failing recolour is only printed, and the run goes on to the bitmap calls.
            try
            {
                Module1.svgChangeGroupColor((int)buffer);
                Console.WriteLine("svgChangeGroupColor: " + group + " recoloured to #" + rgb);
            }
            catch (Exception e)
            {
                Console.WriteLine("svgChangeGroupColor failed (it needs WPF): " + e.GetType().Name);
            }
            Console.WriteLine("svgLoadColorChangedBmp: handle " + Module1.svgLoadColorChangedBmp());
            Console.WriteLine("svgResizeColorChangedBmp: handle " + Module1.svgResizeColorChangedBmp(100, 100, 1));
            return 0;
        }
    }
}
