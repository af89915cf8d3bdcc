/*
 * Turns command-line tag specs into request units in unmanaged memory and runs an
 * OpcClientRealTimeModeManager with them. HostTag parses a spec, points its unit at a Unicode tag
 * id, a value buffer and a status int, encodes any value, then copies the unit out; Requests
 * gathers unit pointers into the array the manager takes. Run connects, writes each tag that has a
 * value, then reads all tags in one call and prints status and value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using OpcClient;
using Unit = UtilityBase.DefineBase.PanelExpressRequestUnit;

namespace PanelHost
{
    /// <summary>
    /// One tag as the host holds it: the request unit in its memory, with the tag id, the value
    /// buffer and the status int the unit points at. Written on the command line as
    /// NODE,TYPE[,VALUE] for a scalar, NODE,TYPE,START,LENGTH[,VALUE] for elements of an array,
    /// NODE,s[,VALUE] for a string; TYPE is the host's type code (8 bool, 18 byte, 19 sbyte,
    /// 0 uint16, 2 int16, 1 uint32, 3 int32, 6 float, 9 uint64, 10 int64, 11 double).
    /// </summary>
    public class HostTag
    {
        public readonly Unit Unit = new Unit();
        public readonly IntPtr Pointer;
        public readonly string Value;
        const int BufferSize = 11498 * 2;

        public HostTag(string spec)
        {
            string[] f = spec.Split(',');
            // Four or more fields mean an array unless the type is s, e.g.
            // ns=2;s=Device.Int32Array,3,1,2 is elements 1 and 2 of an int32 array, with nothing
            // to write.
            bool array = f.Length >= 4 && f[1] != "s";
            // The value is field 4 for an array and field 2 otherwise; when it is absent Value
            // stays null and the tag is only read, e.g. ns=2;s=Device.Int16,2,-7 writes -7.
            Value = f.Length > (array ? 4 : 2) ? f[array ? 4 : 2] : null;
            Unit.pTagId = Marshal.StringToHGlobalUni(f[0]);
            Unit.pBuf = HostMemory.Alloc(BufferSize);
            Unit.pStatusCode = HostMemory.Alloc(4);
            if (f[1] == "s")
                Unit.strType = 2;
            else
                Unit.iTagDataType = int.Parse(f[1]);
            if (array)
            {
                Unit.iDimension = 1;
                Unit.arrayStartIdx0 = int.Parse(f[2]);
                Unit.iLength = int.Parse(f[3]);
                // One past the last index: start 1 and length 2 give 3.
                Unit.arrayRange0 = Unit.arrayStartIdx0 + Unit.iLength;
            }
            if (Value != null)
                Put(Value);
            // The unit is copied only after Put, because Put sets strLength for strings; later
            // changes to the managed Unit don't reach this copy, but the buffer and status
            // pointers are shared, so native writes show up in Read and Status.
            Pointer = HostMemory.Alloc(Marshal.SizeOf(typeof(Unit)));
            Marshal.StructureToPtr(Unit, Pointer, false);
        }

        public int Status { get { return Marshal.ReadInt32(Unit.pStatusCode); } }

        void Put(string value)
        {
            var c = CultureInfo.InvariantCulture;
            byte[] bytes;
            // A string spec never sets iTagDataType, so the strType check comes first and maps it
            // to -1.
            switch (Unit.strType == 2 ? -1 : Unit.iTagDataType)
            {
                // strLength counts UTF-16 characters; the bytes are UTF-16 little-endian, two per
                // character, with no terminator written.
                case -1: Unit.strLength = value.Length; bytes = Encoding.Unicode.GetBytes(value); break;
                case 8: bytes = new[] { (byte)(bool.Parse(value) ? 1 : 0) }; break;
                case 18: bytes = new[] { byte.Parse(value) }; break;
                // The cast keeps the bit pattern: -5 is stored as 251.
                case 19: bytes = new[] { (byte)sbyte.Parse(value) }; break;
                case 0: bytes = BitConverter.GetBytes(ushort.Parse(value)); break;
                case 2: bytes = BitConverter.GetBytes(short.Parse(value)); break;
                case 1: bytes = BitConverter.GetBytes(uint.Parse(value)); break;
                case 3: bytes = BitConverter.GetBytes(int.Parse(value)); break;
                // Floats and doubles parse with the invariant culture, so 1.5 works on any
                // machine; the integer cases use the current culture.
                case 6: bytes = BitConverter.GetBytes(float.Parse(value, c)); break;
                case 9: bytes = BitConverter.GetBytes(ulong.Parse(value)); break;
                case 10: bytes = BitConverter.GetBytes(long.Parse(value)); break;
                default: bytes = BitConverter.GetBytes(double.Parse(value, c)); break;
            }
            // Only one value is ever encoded, so an array spec with a value fills just the first
            // element's bytes.
            Marshal.Copy(bytes, 0, Unit.pBuf, bytes.Length);
        }

        /// <summary>The first value in the buffer, read as the host's type.</summary>
        public object Read()
        {
            IntPtr p = Unit.pBuf;
            switch (Unit.strType == 2 ? -1 : Unit.iTagDataType)
            {
                case -1: return Marshal.PtrToStringUni(p);
                case 8: return Marshal.ReadByte(p) != 0;
                case 18: return Marshal.ReadByte(p);
                case 19: return (sbyte)Marshal.ReadByte(p);
                case 0: return (ushort)Marshal.ReadInt16(p);
                case 2: return Marshal.ReadInt16(p);
                case 1: return (uint)Marshal.ReadInt32(p);
                case 3: return Marshal.ReadInt32(p);
                // The four raw bytes are reinterpreted as a float, e.g. 0x3FC00000 reads as 1.5.
                case 6: return BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(p)), 0);
                case 9: return (ulong)Marshal.ReadInt64(p);
                case 10: return Marshal.ReadInt64(p);
                default: return BitConverter.Int64BitsToDouble(Marshal.ReadInt64(p));
            }
        }

        /// <summary>The host's array of pointers to request units.</summary>
        public static IntPtr Requests(IList<HostTag> tags)
        {
            IntPtr p = HostMemory.Alloc(IntPtr.Size * Math.Max(tags.Count, 1));
            for (int i = 0; i < tags.Count; i++)
                Marshal.WriteIntPtr(p, i * IntPtr.Size, tags[i].Pointer);
            return p;
        }
    }

    /// <summary>The OPC part of the host: jobs O1 to O3.</summary>
    static class OpcHost
    {
        /// <summary>
        /// Kept in a static field so that the delegate stays alive for as long as native code may
        /// call through CallbackPointer.
        /// </summary>
        static readonly OpcClientRealTimeModeManager.NotifyPvCallback Callback = (result, action, status, caller) =>
            Console.WriteLine("  callback: action " + action + ", status " + status);

        /// <summary>The callback as the host passes it: a function pointer.</summary>
        internal static readonly IntPtr CallbackPointer = Marshal.GetFunctionPointerForDelegate(Callback);

        internal static int Run(string url, string user, string password, string[] specs)
        {
            var manager = new OpcClientRealTimeModeManager();
            IntPtr pUrl = Marshal.StringToHGlobalUni(url), pLocale = Marshal.StringToHGlobalUni("en-US");
            Console.WriteLine("connect to " + url);
            if (user == null)
                manager.Initialize(pUrl, IntPtr.Zero, pLocale, CallbackPointer);
            else
                manager.InitializeWithUserIdentity(pUrl, Marshal.StringToHGlobalAnsi(user), Marshal.StringToHGlobalAnsi(password), IntPtr.Zero, pLocale, CallbackPointer);

            var tags = new List<HostTag>();
            foreach (string spec in specs)
            {
                var tag = new HostTag(spec);
                tags.Add(tag);
                if (tag.Value == null)
                    continue;
                Console.WriteLine("write " + spec);
                // Each write goes out as its own one-element request, so its status can be read
                // from that tag's status int right after.
                manager.WriteTags(HostTag.Requests(new[] { tag }), 1, IntPtr.Zero, CallbackPointer);
                Console.WriteLine("  status " + tag.Status);
            }
            Console.WriteLine("read " + tags.Count + " tags");
            // Every tag is read in one call, the written ones too, so a write shows up again in
            // its read-back value.
            manager.ReadTags(HostTag.Requests(tags), tags.Count, IntPtr.Zero, CallbackPointer);
            foreach (var tag in tags)
                Console.WriteLine("  " + Marshal.PtrToStringUni(tag.Unit.pTagId) + ": status " + tag.Status + ", value " + tag.Read());
            Console.WriteLine("disconnect: " + manager.DisconnectFromServer());
            return 0;
        }
    }
}
