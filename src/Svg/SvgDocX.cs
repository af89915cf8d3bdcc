/*
 * Loads an SVG stream into one shared static XDocument and lists each `g` element that has an id
 * as a fixed-layout record that native code can copy out. A record passed back in picks the groups
 * to recolour: the literal name "All Groups" means the whole document, and any other name means
 * the first group whose id contains it. With ColorType 1 each fill and gradient-stop colour is
 * replaced by the record's custom colour; any other ColorType maps the colour's gray level onto a
 * black–custom–white ramp. Callers must run LoadXDoc first, then read or recolour groups, then
 * call GetColorChangedDocument to re-parse the edited XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Windows.Media;
using System.Runtime.InteropServices;

namespace Svg
{
    /// <summary>
    /// Every member is static, so all callers share one loaded document and one group list, and
    /// each load replaces both.
    /// </summary>
    public class SvgDocX : SvgDocument
    {
        /// <summary>
        /// Sequential layout with Pack = 1 keeps the four ints at byte offsets 0, 4, 8 and 12,
        /// followed by an inline name buffer of 0x100 characters whose width CharSet.Auto picks for
        /// the platform.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Auto)]
        public struct svgGroup
        {
            /// <summary>
            /// Set by LoadXDoc to the byte count of the four ints plus two bytes per name
            /// character; GetGroupData callers can pass it as the copy length.
            /// </summary>
            public int size;
            public int BaseColor;
            /// <summary>
            /// Read as a Win32 COLORREF through WinColorToMediaColor, so red is the low byte.
            /// </summary>
            public int CustumColor;
            /// <summary>
            /// A value of 1 replaces each colour with CustumColor outright; any other value uses
            /// GrayscaleToColorGradient.
            /// </summary>
            public int ColorType;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 0x100)]
            public string strName;
        }

        /// <summary>
        /// Both fields stay null until LoadXDoc runs, and every other method reads them without
        /// checking.
        /// </summary>
        static XDocument m_xDocument;
        static List<svgGroup> m_groupList;

        /// <summary>
        /// Method to return loaded XDocument.
        /// </summary>
        public static XDocument GetXDocument()
        {
            // Returns null if LoadXDoc has not run yet.
            return m_xDocument;
        }

        /// <summary>
        /// Method to load svg XML file to XDocument.
        /// </summary>
        public static void LoadXDoc(Stream svgStream)
        {
            if (svgStream == null)
                throw new System.ArgumentNullException("svgStream");

            NameTable nt = new NameTable();
            // The namespace manager goes into the parser context, so the xlink prefix resolves
            // even when the file does not declare it.
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(nt);
            //Add the XLink namespace because it is used internally by the SVG XmlDocument.
            nsmgr.AddNamespace("xlink", SvgNamespaces.XLinkNamespace);

            XmlParserContext xmlContext = new XmlParserContext(null, nsmgr, null, XmlSpace.None);

            XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();
            // DTDs are allowed so that files with a DOCTYPE load; with a null resolver, external
            // resources they name are not fetched.
            xmlReaderSettings.ProhibitDtd = false;
            xmlReaderSettings.XmlResolver = null;

            using (XmlReader xmlReader = XmlReader.Create(svgStream, xmlReaderSettings, xmlContext))
            {
                m_xDocument = XDocument.Load(xmlReader);
                // The caller's stream is closed here, so it cannot be read again after loading.
                svgStream.Close();
            }

            m_groupList = new List<svgGroup>();

            // Groups are matched in the root element's namespace, so `g` elements in any other
            // namespace are not listed.
            XNamespace ns = m_xDocument.Root.Name.NamespaceName;
            var gList = m_xDocument.Descendants(ns + "g");

            foreach (var g in gList)
            {
                // Groups without an id are skipped, so a GetGroupData index counts only id-bearing
                // groups, in document order.
                if (g.Attribute("id") != null)
                {
                    svgGroup data = new svgGroup();
                    data.strName = g.Attribute("id").Value;
                    // For id "layer1" this gives 16 + 2 × 6 = 28.
                    data.size = 16 + (2 * (data.strName.Length));
                    m_groupList.Add(data);
                }
            }
        }

        /// <summary>
        /// The method to get total group count.
        /// </summary>
        public static int GetTotalGroups()
        {
            // Equals the number of records LoadXDoc built; LoadXDoc must have run first.
            return m_groupList.Count();
        }

        /// <summary>
        /// Method to get individual group data of an index.
        /// </summary>
        public static void GetGroupData(IntPtr desBuffer, int index, int size)
        {
            // The index must lie in 0 to GetTotalGroups() - 1.
            svgGroup groupInfo = m_groupList[index];
            int sizeOfStructure = Marshal.SizeOf(groupInfo);
            IntPtr groupBufPtr = Marshal.AllocHGlobal(sizeOfStructure);
            try
            {
                // The copy goes through a managed array of `size` bytes, so `size` must not exceed
                // the marshalled record size; passing the record's own size field copies the ints
                // and the name's characters.
                byte[] bytesData = new byte[size];
                Marshal.StructureToPtr(m_groupList[index], groupBufPtr, false);
                Marshal.Copy(groupBufPtr, bytesData, 0, size);
                Marshal.Copy(bytesData, 0, desBuffer, size);
            }
            finally
            {
                Marshal.FreeHGlobal(groupBufPtr);
            }
        }

        /// <summary>
        /// Method to change group colour.
        /// </summary>
        public static void ChangeGroupColor(IntPtr groupData)
        {
            // The caller's buffer must hold at least one whole marshalled record, because exactly
            // that many bytes are read from it.
            int sizeOfStructure = Marshal.SizeOf(typeof(svgGroup));
            IntPtr groupBufPtr = Marshal.AllocHGlobal(sizeOfStructure);
            try
            {
                byte[] bytesData = new byte[sizeOfStructure];
                Marshal.Copy(groupData, bytesData, 0, sizeOfStructure);
                Marshal.Copy(bytesData, 0, groupBufPtr, sizeOfStructure);
                svgGroup groupInfo = (svgGroup)Marshal.PtrToStructure(groupBufPtr, typeof(svgGroup));
                // ChangeColour's result is dropped, so the caller cannot tell whether any colour
                // changed.
                ChangeColour(groupInfo);
            }
            finally
            {
                Marshal.FreeHGlobal(groupBufPtr);
            }
        }

        /// <summary>
        /// Method to return Svg Document.
        /// </summary>
        public static SvgDocument GetColorChangedDocument()
        {
            SvgDocument svgDoc;
            MemoryStream mStream = new MemoryStream();
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
            xmlWriterSettings.OmitXmlDeclaration = true;
            xmlWriterSettings.Indent = true;
            // Disposing the writer flushes it, so all bytes are in the stream before it is
            // rewound.
            using (XmlWriter xmlWriter = XmlWriter.Create(mStream, xmlWriterSettings))
            {
                m_xDocument.Save(xmlWriter);
            }
            // Writing leaves the position at the end; without rewinding, Open would read nothing.
            mStream.Position = 0;
            svgDoc = SvgDocument.Open<SvgDocument>(mStream);
            mStream.Close();

            return svgDoc;
        }

        /// <summary>
        /// Method to change group colour.
        /// </summary>
        public static bool ChangeColour(svgGroup groupData)
        {
            bool returnValue = false;
            XNamespace ns = m_xDocument.Root.Name.Namespace;

            // This exact name selects the whole document rather than one group.
            if (groupData.strName == "All Groups")
            {
                IEnumerable<XElement> allLoadedComps = m_xDocument.Descendants(ns + "g");
                bool foundAnyGroup = false;
                // The loop body runs at most once because of the break; it only tests whether any
                // `g` exists.
                foreach (var comp in allLoadedComps)
                {
                    foundAnyGroup = true;
                    // The paths start with "//", so they select from the document root, not from
                    // `comp`: every styled stop and every element with a fill attribute is
                    // recoloured.
                    var allElms = comp.XPathSelectElements("//*[local-name()='stop'][@style]");
                    foreach (var elm in allElms)
                    {
                        ChangeColorForGradients(ref returnValue, groupData, elm);
                    }

                    var allElmsF = comp.XPathSelectElements("//*[@fill]");
                    foreach (var elm in allElmsF)
                    {
                        ChangeColorForElements(ref returnValue, groupData, elm);
                    }
                    break;
                }
                // A document with no `g` at all has every element with a style attribute
                // recoloured through its first style property.
                if (!foundAnyGroup)
                {
                    var allElms = m_xDocument.XPathSelectElements("//*[@style]");
                    foreach (var elm in allElms)
                    {
                        ChangeColorForGroupNotFound(ref returnValue, groupData, elm);
                    }
                }
            }
            else
            {
                IEnumerable<XElement> allGroups = m_xDocument.Descendants(ns + "g");
                foreach (var group in allGroups)
                {
                    if (group.Attribute("id") != null)
                    {
                        // This is a substring test, so the name "layer1" also matches "layer10";
                        // the first match in document order wins.
                        if (group.Attribute("id").Value.Contains(groupData.strName))
                        {
                            // Stops are taken at any depth under the group, but fills only on
                            // direct children.
                            var ArrElms = group.Descendants(ns + "stop");
                            foreach (var elm in ArrElms)
                            {
                                ChangeColorForGradients(ref returnValue, groupData, elm);
                            }
                            var ArrElmsF = group.Elements();
                            foreach (var elm in ArrElmsF)
                            {
                                ChangeColorForElements(ref returnValue, groupData, elm);
                            }
                            break;
                        }
                    }
                }
            }
            return returnValue;
        }

        static void ChangeColorForGroupNotFound(ref bool returnValue, svgGroup groupData, XElement style)
        {
            if (style.Attribute("style") != null)
            {
                // Any style containing "none" anywhere, for example a "fill:none" property, is
                // left whole.
                if (!style.Attribute("style").Value.Contains("none"))
                {
                    // The converter reads #RGB, #RRGGBB, #AARRGGBB and colour names; #336699 reads
                    // as the opaque #FF336699.
                    string colourHex = ProcessStyleValue(style.Attribute("style").Value);
                    Color modifiedColor;


                    if (groupData.ColorType == 1)
                    {
                        //Logic to get the intermediate color
                        modifiedColor = GetInterpolatedColor((Color)ColorConverter.ConvertFromString(colourHex), WinColorToMediaColor(groupData.CustumColor), 1000);
                    }
                    else
                    {
                        //Logic to get the modified grayscale color
                        modifiedColor = GrayscaleToColorGradient((Color)ColorConverter.ConvertFromString(colourHex), WinColorToMediaColor(groupData.CustumColor));
                    }
                    // Color.ToString() yields "#AARRGGBB"; Remove(1, 2) drops the alpha digits, so
                    // opaque #FF336699 becomes "#336699".
                    style.Attribute("style").Value = ApplyStyleColor(style.Attribute("style").Value, modifiedColor.ToString().ToUpper().Remove(1, 2));
                    returnValue = true;
                }
            }
        }

        static void ChangeColorForGradients(ref bool returnValue, svgGroup groupData, XElement style)
        {
            if (style.Attribute("style") != null)
            {
                // This reads the value of the first property, so the style is expected to start
                // with "stop-color:".
                string colourHex = ProcessStyleValue(style.Attribute("style").Value);
                Color modifiedColor;
                if (groupData.ColorType == 1)
                    modifiedColor = GetInterpolatedColor((Color)ColorConverter.ConvertFromString(colourHex), WinColorToMediaColor(groupData.CustumColor), 1000);
                else
                    modifiedColor = GrayscaleToColorGradient((Color)ColorConverter.ConvertFromString(colourHex), WinColorToMediaColor(groupData.CustumColor));
                // Only the colour is replaced; other properties in the stop's style stay.
                style.Attribute("style").Value = ApplyStyleColor(style.Attribute("style").Value, modifiedColor.ToString().ToUpper().Remove(1, 2));
                returnValue = true;
            }
        }

        static void ChangeColorForElements(ref bool returnValue, svgGroup groupData, XElement Fstyle)
        {
            // Gradient definitions and elements without a fill go to the else branch, where only
            // non-gradient elements lacking a fill are handled.
            if ((Fstyle.Name.LocalName != "linearGradient") && (Fstyle.Name.LocalName != "radialGradient") && (Fstyle.Attribute("fill") != null))
            {
                if (Fstyle.Attribute("fill") != null)
                {
                    // Fills that reference a paint server such as "url(#grad1)" and the value
                    // "none" are left alone.
                    if (!Fstyle.Attribute("fill").Value.Contains("url(#"))
                    {
                        if (Fstyle.Attribute("fill").Value != "none")
                        {
                            string colourHex = Fstyle.Attribute("fill").Value;
                            Color modifiedColor;
                            if (groupData.ColorType == 1)
                                modifiedColor = GetInterpolatedColor((Color)ColorConverter.ConvertFromString(colourHex), WinColorToMediaColor(groupData.CustumColor), 1000);
                            else
                                modifiedColor = GrayscaleToColorGradient((Color)ColorConverter.ConvertFromString(colourHex), WinColorToMediaColor(groupData.CustumColor));
                            // The colour is written as #RRGGBB without the alpha digits.
                            Fstyle.Attribute("fill").Value = modifiedColor.ToString().Remove(1, 2);
                            returnValue = true;
                        }
                    }
                }
            }
            else
            {
                if (Fstyle.Attribute("fill") == null)
                {
                    if ((Fstyle.Name.LocalName != "linearGradient") && (Fstyle.Name.LocalName != "radialGradient"))
                    {
                        // A missing fill is treated as opaque white: "#FF" + "FFFFFF" gives
                        // "#FFFFFFFF". With a ColorType other than 1, GrayscaleToColorGradient
                        // returns white for it, so the added fill is "#FFFFFF"; with ColorType 1
                        // it is the custom colour. This path does not set returnValue.
                        string colourHex= "#FFFFFF";
                        string newcolourHex = "#FF" + colourHex.Substring(1, colourHex.Length - 1);
                        Color modifiedColor;
                        if (groupData.ColorType == 1)
                            modifiedColor = GetInterpolatedColor((Color)ColorConverter.ConvertFromString(newcolourHex), WinColorToMediaColor(groupData.CustumColor), 1000);
                        else
                            modifiedColor = GrayscaleToColorGradient((Color)ColorConverter.ConvertFromString(newcolourHex), WinColorToMediaColor(groupData.CustumColor));
                        XAttribute colorAttribute = new XAttribute("fill", modifiedColor.ToString().ToUpper().Remove(1, 2));
                        Fstyle.Add(colorAttribute);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the value of the first property and replaces every occurrence of that text in the
        /// whole string; "stop-color:#336699;stop-opacity:1" with "#112233" becomes
        /// "stop-color:#112233;stop-opacity:1". The first property must contain ':'.
        /// </summary>
        static string ApplyStyleColor(string BaseString, string ModificationValue)
        {
            string[] a = BaseString.Split(';');

            string[] b = a[0].Split(':');
            return BaseString.Replace(b[1], ModificationValue);
        }

        /// <summary>
        /// Returns the value of the first property, or of the whole string when there is no ';';
        /// that part must contain ':'.
        /// </summary>
        static string ProcessStyleValue(string StyleValue)
        {
            string[] b = new string[10];
            string c = string.Empty;
            if (StyleValue.Contains(";"))
            {
                b = StyleValue.Split(';');
                c = b[0].Split(':')[1];
            }
            else
            {
                c = StyleValue.Split(':')[1];
            }
            string a = string.Empty;
            // A four-character value such as "#ABC" has each digit doubled, giving "#AABBCC".
            if (c.Length == 4 && c[0] == '#')
            {
                string d = c.Substring(1, 3);
                a = "#" + d[0] + d[0] + d[1] + d[1] + d[2] + d[2];
            }
            else
                a = c;

            return a;
        }

        /// <summary>
        /// This method returns interpolated color between target and source color.
        /// </summary>
        public static Color GrayscaleToColorGradient(Color sourceColor, Color targetColor)
        {
            // These checks compare all four channels, so only opaque black and opaque white map to
            // themselves.
            if (sourceColor == Colors.Black)
                return Colors.Black;
            else if (sourceColor == Colors.White)
                return Colors.White;
            else
            {
                // For source #336699 the average is (51 + 102 + 153) / 3 = 102, below 128, so the
                // fraction is 102 / 128 × 1000 = 796 after truncation; with red as the target, R =
                // 796 × 255 / 1000 = 202. An average of exactly 128 gives fraction 0, which
                // returns the target itself.
                byte grayScaleIntensity = GetAverageRGBValue(sourceColor);
                double fraction = 0;

                if (grayScaleIntensity < 128)
                {
                    fraction = ((double)grayScaleIntensity / 128) * 1000;
                    return GetInterpolatedColor(Colors.Black, targetColor, (int)fraction);
                }
                else
                {
                    fraction = ((double)(grayScaleIntensity - 128) / 128) * 1000;
                    return GetInterpolatedColor(targetColor, Colors.White, (int)fraction);
                }
            }
        }

        /// <summary>
        /// This method defines the clamping of short values.
        /// </summary>
        public static short NetClamp(short Value, short MinLimit, short MaxLimit)
        {
            // The maximum is taken first, then the minimum, so the result lies in MinLimit to
            // MaxLimit when MinLimit ≤ MaxLimit.
            short ClampedVal = Math.Max(Value, MinLimit);
            return Math.Min(ClampedVal, MaxLimit);
        }

        /// <summary>
        /// This method is used to get the RGB average of the given color object
        /// This method is implemented in order to avoid the conversion of source image to grey scale and later convert it to gradient image
        /// </summary>
        public static byte GetAverageRGBValue(object colorObject)
        {
            Color sourceColorName = (Color)colorObject;
            // Integer division truncates, so (255, 255, 254) averages to 254.
            return (byte)((sourceColorName.R + sourceColorName.G + sourceColorName.B) / 3);
        }

        /// <summary>
        /// This method returns intermediate color between source and target color with respect to the given interpolation factor
        /// </summary>
        /// <param name="startColor">Source color</param>
        /// <param name="endColor">Target color</param>
        /// <param name="mills">InterpolationFactor</param>
        public static Color GetInterpolatedColor(Color startColor, Color endColor, int mills)
        {
            // Only these two shortcuts return an input unchanged, alpha included; every other path
            // produces full alpha.
            if (mills == 0)
                return startColor;
            else if (mills == 1000)
                return endColor;
            // The cast to short happens before clamping, so a value beyond the short range wraps
            // first: 70000 becomes 4464, then clamps to 1000.
            mills = NetClamp((short)mills, 0, 1000);
            // Integer division truncates toward zero in either direction: 0→255 at 500 gives 127,
            // and 255→0 at 500 gives 255 − 127 = 128.
            byte redPix = (byte)(startColor.R + (mills * (endColor.R - startColor.R) / 1000));
            byte greenPix = (byte)(startColor.G + (mills * (endColor.G - startColor.G) / 1000));
            byte bluPix = (byte)(startColor.B + (mills * (endColor.B - startColor.B) / 1000));

            return System.Windows.Media.Color.FromArgb(255, redPix, greenPix, bluPix);
        }

        /// <summary>
        /// This method converts the Win32 DWORD(nColorRef) to Media color.
        /// </summary>
        /// <param name="nColorRef">Win32 color value.</param>
        /// <returns>Media.Color</returns>
        public static Color WinColorToMediaColor(int nColorRef)
        {
            // A COLORREF stores red in bits 0–7, green in 8–15 and blue in 16–23; 0x00FF8040 gives
            // R = 0x40, G = 0x80, B = 0xFF, and the top byte is ignored. The result has full
            // alpha.
            int nR = nColorRef & 0xFF;
            int nG = (nColorRef >> 8) & 0xFF;
            int nB = (nColorRef >> 16) & 0xFF;
            return System.Windows.Media.Color.FromRgb((byte)nR, (byte)nG, (byte)nB);
        }

        /// <summary>
        /// This method converts the Media Color to Win32 DWORD.
        /// </summary>
        /// <param name="mediaColor">Media color.</param>
        /// <returns>int</returns>
        public static int MediaColorToWinColor(Color mediaColor)
        {
            int nColorRef;
            int nRed = mediaColor.B;
            int nGreen = mediaColor.G;
            int nBlue = mediaColor.R;
            // Blue lands in bits 16–23 and red in bits 0–7, the reverse of WinColorToMediaColor;
            // alpha is dropped.
            nColorRef = nRed << 16 | nGreen << 8 | nBlue;
            return nColorRef;
        }
    }
}
