/*
 * Tests the PanelHost SVG entry points against sample.svg, which sits beside the test assembly.
 * They cover loading from a file path or from host memory, resizing, reading group records, and
 * checking one rendered pixel. The calls that take no document argument rely on whatever
 * svgLoadXDocument loaded last, so parallel test runs are disabled.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using PanelHost;
using Svg;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SvgTests
{
    static readonly string File_ = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.svg");
    /// <summary>
    /// The file is read once when the type initializes, so a missing file makes every test fail.
    /// </summary>
    static readonly byte[] Bytes = File.ReadAllBytes(File_);
    static readonly Color Wall = Color.FromArgb(0x33, 0x66, 0x99);

    [Fact]
    public unsafe void S1_FileRendersToHandle()
    {
        fixed (char* name = File_)
            Assert.NotEqual(0, Module1.svgLoadFromFile(name));
    }

    [Fact]
    public void S2_HostMemoryRendersToHandle()
    {
        // The entry points take the host-memory address as an int, so the pointer is narrowed
        // here.
        int addr = (int)HostMemory.Copy(Bytes);
        Assert.NotEqual(0, Module1.svgLoadFromMemory(addr, Bytes.Length));
        Assert.NotEqual(0, Module1.svgResize(addr, Bytes.Length, 10, 10, 1));
        Assert.Equal(Wall.ToArgb(), Module1.GetSvgDocument(addr, Bytes.Length).Draw().GetPixel(50, 70).ToArgb());
    }

    [Fact]
    public void S3_GroupsInDocumentOrderWithoutUnnamed()
    {
        Module1.svgLoadXDocument((int)HostMemory.Copy(Bytes), Bytes.Length);
        Assert.Equal(2, Module1.svgGetTotalGroups());
        int size = Marshal.SizeOf(typeof(SvgDocX.svgGroup));
        IntPtr buffer = HostMemory.Alloc(size);
        string[] names = { "Roof", "Wall" };
        for (int i = 0; i < names.Length; i++)
        {
            Module1.svgGetGroupData((int)buffer, i, size);
            var g = (SvgDocX.svgGroup)Marshal.PtrToStructure(buffer, typeof(SvgDocX.svgGroup));
            Assert.Equal(names[i], g.strName);
            // The expected size is 16 plus two per character, so "Roof" gives 16 + 8 = 24.
            Assert.Equal(16 + 2 * names[i].Length, g.size);
        }
        // Index 2 is past the two groups, so ArgumentException or a subclass must be thrown.
        Assert.ThrowsAny<ArgumentException>(() => Module1.svgGetGroupData((int)buffer, 2, size));
    }

    [Fact]
    public void S5_LoadedDocumentRendersAgain()
    {
        Module1.svgLoadXDocument((int)HostMemory.Copy(Bytes), Bytes.Length);
        Assert.NotEqual(0, Module1.svgLoadColorChangedBmp());
        Assert.NotEqual(0, Module1.svgResizeColorChangedBmp(10, 10, 1));
        Assert.Equal(Wall.ToArgb(), SvgDocX.GetColorChangedDocument().Draw().GetPixel(50, 70).ToArgb());
    }

    [Fact]
    public void LoadXDocWithoutStreamThrows()
    {
        Assert.Throws<ArgumentNullException>(() => SvgDocX.LoadXDoc(null));
    }
}
