/*
 * Runs the tree browser, the property view and the device scanner against a live AddressSpace
 * device started on a local port for each test. WithSession starts the device and opens a session
 * through OPCConnector. It closes the session before stopping the device, even when the test
 * fails. The scanner test starts its own device and no session, since the scanner only needs the
 * discovery endpoint. Each test uses its own port.
 */
using System;
using System.Linq;
using System.Threading;
using Opc.Ua;
using Opc.Ua.Client;
using OPCClient;
using OPCClient.Utils;
using OPCClient.VM;
using UaDevice;
using Xunit;

public class BrowserTests
{
    static void WithSession(string url, Action<Session> test)
    {
        AddressSpace device = AddressSpace.Start(url);
        Session session = OPCConnector.CreateSession(url);
        try
        {
            test(session);
        }
        finally
        {
            // Closing in finally frees the session and the port even when an assertion inside the
            // test throws.
            session.Close();
            device.Stop();
        }
    }

    [Fact]
    public void V2_BrowseTreeAndSelectVariable()
    {
        WithSession("opc.tcp://localhost:48415/v2", s =>
        {
            var nodes = new NodeVM();
            ReferenceDescription shown = null;
            // The handler keeps the last reference the view model reports, so the test can check
            // later that selecting a variable reports that same tree node.
            nodes.DisplayValue += r => shown = r;
            nodes.ReloadBrowser(s);
            TreeNode device = nodes.Nodes.Single();
            Assert.Equal("Device", device.Name);

            // Children are checked only after the node is selected, because the test expects
            // selection to fill them.
            device.IsSelected = true;
            Assert.Contains("Counter", device.Children.Select(c => c.Name));
            Assert.Equal(NodeClass.Method, device.Children.Single(c => c.Name == "Add").NodeClass);
            TreeNode int32 = device.Children.Single(c => c.Name == "Int32");
            Assert.Same(device, int32.Parent);

            int32.IsSelected = true;
            Assert.Same(int32, shown);
        });
    }

    [Fact]
    public void V3_ShowAndWriteVariable()
    {
        WithSession("opc.tcp://localhost:48416/v3", s =>
        {
            var property = new PropertyVM();
            property.DisplayProperties(s, new ReferenceDescription { NodeId = new NodeId("ns=2;s=Device.Double") });
            // Replace(',', '.') lets the check pass under cultures that write 2.25 as 2,25.
            Assert.Equal(new[] { "2.25", "Good" }, new[] { property.Value.Replace(',', '.'), property.Status });
            Assert.NotEqual("", property.ServerTimeStamp);
            Assert.NotEqual("", property.SourceTimeStamp);

            property.DisplayProperties(s, new ReferenceDescription { NodeId = new NodeId("ns=2;s=Device.Nope") });
            // An unknown node is expected to give an empty value and a Bad status rather than an
            // exception.
            Assert.Equal(new[] { "", "Bad" }, new[] { property.Value, property.Status });

            var node = new NodeId("ns=2;s=Device.Int16");
            Assert.True(StatusCode.IsGood(OPCConnector.WriteValue(s, node, (short)7).Single()));
            Assert.Equal((short)7, OPCConnector.ReadValue(s, node).Value);
            // Writing a string to the Int16 variable must be rejected with a bad status, not
            // converted.
            Assert.True(StatusCode.IsBad(OPCConnector.WriteValue(s, node, "seven").Single()));
        });
    }

    [Fact]
    public void V1_ScannerFindsDeviceUntilItStops()
    {
        AddressSpace device = AddressSpace.Start("opc.tcp://localhost:48414/discovery");
        var scanner = new DeviceScanner();
        var found = new ManualResetEventSlim();
        var elapsed = new ManualResetEventSlim();
        ClipXListItem item = null;
        scanner.OnClipXFind += (sender, e) =>
        {
            // Scans may overlap: only the first item found is kept, the later finds restart it.
            if (Interlocked.CompareExchange(ref item, e, null) == null)
            {
                e.OnLifeTimeElapsed += i => elapsed.Set();
                found.Set();
            }
            else
                item.Restart();
        };
        scanner.StartScanning();
        bool running = true;
        try
        {
            Assert.True(found.Wait(5000));
            Assert.Equal("localhost", item.Address);
            // No elapse is expected while the device runs, because each repeated find restarts the
            // item; after Stop the item must elapse within one lifetime plus 2 s of slack.
            Assert.False(elapsed.Wait(ClipXListItem.LifeTime + 2000));
            device.Stop();
            running = false;
            Assert.True(elapsed.Wait(ClipXListItem.LifeTime + 2000));
        }
        finally
        {
            scanner.StopScanning();
            // running keeps finally from stopping the device a second time when an assertion after
            // Stop fails.
            if (running)
                device.Stop();
        }
    }
}
