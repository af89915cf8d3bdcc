/*
 * Drives OpcClientRealTimeModeManager through its pointer-based entry points, against a local
 * AddressSpace device, the way a native host would. Every result comes back through one recording
 * callback, whose function pointer is passed in each call. The callback appends [action, status]
 * pairs to the shared Calls list, which Connect clears. HostTag builds the request buffers from
 * "Device." node specs and gives back each tag's status and value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using OpcClient;
using PanelHost;
using UaDevice;
using Xunit;

public class OpcTests
{
    static readonly List<int[]> Calls = new List<int[]>();
    /// <summary>
    /// Adds are locked so callbacks from any thread cannot corrupt the list; the result and caller
    /// arguments are ignored.
    /// </summary>
    static readonly OpcClientRealTimeModeManager.NotifyPvCallback Record = (result, action, status, caller) => { lock (Calls) Calls.Add(new[] { action, status }); };
    /// <summary>
    /// The delegate stays in a static field so it is not collected while the manager holds its
    /// function pointer.
    /// </summary>
    static readonly IntPtr RecordPointer = Marshal.GetFunctionPointerForDelegate(Record);

    static OpcClientRealTimeModeManager Connect(string url, string user = null, string password = null)
    {
        Calls.Clear();
        var manager = new OpcClientRealTimeModeManager();
        // The URL is passed as a UTF-16 string, while the user and password below are passed as
        // ANSI strings.
        IntPtr pUrl = Marshal.StringToHGlobalUni(url);
        if (user == null)
            manager.Initialize(pUrl, IntPtr.Zero, IntPtr.Zero, RecordPointer);
        else
            manager.InitializeWithUserIdentity(pUrl, Marshal.StringToHGlobalAnsi(user), Marshal.StringToHGlobalAnsi(password), IntPtr.Zero, IntPtr.Zero, RecordPointer);
        return manager;
    }

    static List<HostTag> Read(OpcClientRealTimeModeManager manager, params string[] specs)
    {
        var tags = specs.Select(s => new HostTag("ns=2;s=Device." + s)).ToList();
        manager.ReadTags(HostTag.Requests(tags), tags.Count, IntPtr.Zero, RecordPointer);
        return tags;
    }

    [Fact]
    public void O1_ConnectReportsThroughCallback()
    {
        const string url = "opc.tcp://localhost:48411/o1";
        AddressSpace device = AddressSpace.Start(url, "op", "secret");
        try
        {
            Assert.Equal(1, Connect(url, "op", "secret").DisconnectFromServer());
            // A successful connect must report [2, 1], and both a rejected password and an
            // unreachable URL must report [2, -1].
            Assert.Equal(new[] { 2, 1 }, Calls.Single());
            Connect(url, "op", "wrong");
            Assert.Equal(new[] { 2, -1 }, Calls.Single());
            Connect("opc.tcp://localhost:48419/none");
            Assert.Equal(new[] { 2, -1 }, Calls.Single());

            // After a brief outage the session comes back by itself.
            var manager = Connect(url, "op", "secret");
            device.Stop();
            device = null;
            // Waiting two keep-alive intervals plus slack lets the client notice the outage, so
            // the read that follows must fail with -1.
            Thread.Sleep(2 * Opc.Ua.Client.Session.KeepAliveInterval + 500);
            Assert.Equal(-1, Read(manager, "Int32,3")[0].Status);
            device = AddressSpace.Start(url, "op", "secret");
            int status = -1;
            // Polls up to 100 times at 100 ms, about 10 s, for the session to come back by itself.
            for (int i = 0; i < 100 && status != 0; i++)
            {
                Thread.Sleep(100);
                status = Read(manager, "Int32,3")[0].Status;
            }
            Assert.Equal(0, status);
        }
        finally
        {
            device?.Stop();
        }
    }

    [Fact]
    public void O2_ReadTagsIntoHostBuffers()
    {
        const string url = "opc.tcp://localhost:48412/o2";
        AddressSpace device = AddressSpace.Start(url);
        try
        {
            // A manager that was never initialized must report a failed read rather than throw.
            Assert.Equal(-1, Read(new OpcClientRealTimeModeManager(), "Int32,3")[0].Status);

            var manager = Connect(url);
            Assert.Equal(new[] { 2, 1 }, Calls.Single());
            var tags = Read(manager, "Boolean,8", "SByte,19", "Int16,2", "UInt16,0", "Int32,3", "UInt32,1", "Int64,10", "UInt64,9",
                "Float,6", "Double,11", "String,s", "FloatArray,6,2,1", "Int32Array,3,1,1", "BooleanArray,8,2,1", "FloatArray,6,5,1", "Nope,3");
            // These are the values of the first 14 specs in order; the two specs left over, the
            // FloatArray spec with 5 and the unknown Nope, must fail.
            object[] expected = { true, (sbyte)-5, (short)-300, (ushort)300, -70000, 70000u, -5000000000L, 5000000000UL, 1.5f, 2.25, "hello", 2.5f, 20, true };
            for (int i = 0; i < expected.Length; i++)
            {
                Assert.Equal(0, tags[i].Status);
                Assert.Equal(expected[i], tags[i].Read());
            }
            Assert.All(tags.Skip(expected.Length), t => Assert.True(t.Status < 0));
            // Every tag, failed ones included, must produce one callback with action 0.
            Assert.Equal(tags.Count, Calls.Count(c => c[0] == 0));
        }
        finally
        {
            device.Stop();
        }
    }

    [Fact]
    public void O3_WriteTagsFromHostBuffers()
    {
        const string url = "opc.tcp://localhost:48413/o3";
        AddressSpace device = AddressSpace.Start(url);
        try
        {
            var manager = Connect(url);
            var written = new[] { "FloatArray,6,2,1,9.5", "Int32,3,42", "String,s,world" }.Select(s => new HostTag("ns=2;s=Device." + s)).ToList();
            // WriteTags must return 1 and leave every written tag at status 0.
            Assert.Equal(1, manager.WriteTags(HostTag.Requests(written), written.Count, IntPtr.Zero, RecordPointer));
            Assert.All(written, t => Assert.Equal(0, t.Status));
            var tags = Read(manager, "Int32,3", "FloatArray,6,1,1", "FloatArray,6,2,1", "FloatArray,6,3,1", "String,s");
            // Only the written element changes: the neighbouring elements keep 1.5 and 3.5, while
            // the spec with 2 now reads 9.5.
            Assert.Equal(new object[] { 42, 1.5f, 9.5f, 3.5f, "world" }, tags.Select(t => t.Read()));
        }
        finally
        {
            device.Stop();
        }
    }
}
