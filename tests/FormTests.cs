/*
 * Tests the server register dialog, the browse and write-delay dialogs it opens, and the
 * ThreadCrossingHandle helpers, all driven in-process through WinForms. Dialog resets the static
 * opcBasic.arrOpcServer list to two known entries before building each form, so every register
 * test sees only those entries. WithDialogs catches the other forms the action raises. It polls
 * Application.OpenForms with a WinForms timer, which ticks only while the UI thread pumps
 * messages, as a modal dialog or message box does. It hands each new form to onOpen and then
 * closes it, so the action can return.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using OpcClient;
using UaDevice;
using Xunit;

public class FormTests
{
    /// <summary>Runs action; each other form that opens meanwhile goes to onOpen and is closed. Gives the count of them.</summary>
    static int WithDialogs(Action action, Action<Form> onOpen = null)
    {
        int opened = 0;
        // Forms already open are recorded first, so only forms that appear during the action are
        // counted.
        var known = Application.OpenForms.Cast<Form>().ToList();
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            // ToList copies the matches first, because closing a form removes it from OpenForms,
            // and changing that collection during enumeration would throw.
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => !known.Contains(f) && f.Visible).ToList())
            {
                // Recording the form before closing it means a later tick never counts it again,
                // even if it stays visible for a moment.
                known.Add(f);
                opened++;
                onOpen?.Invoke(f);
                f.Close();
            }
        };
        timer.Start();
        action();
        // The timer is disposed once the action returns; a form still open after that is neither
        // counted nor closed.
        timer.Dispose();
        return opened;
    }

    /// <summary>
    /// Controls.Find searches nested controls as well and the first match is taken; a missing name
    /// throws IndexOutOfRangeException.
    /// </summary>
    static Button Find(Form form, string name) { return (Button)form.Controls.Find(name, true)[0]; }

    static opcServerReadRegisterForm Dialog(bool modify, int pos, string server, string access)
    {
        opcBasic.arrOpcServer.Clear();
        // Entry 0 is server A with access name a, and entry 1 is B with an empty access name; the
        // theory cases below clash with these names.
        opcBasic.arrOpcServer.Add(new opcServerReadWriteClass { serverName = "A", accessName = "a", writeDelay = 50 });
        opcBasic.arrOpcServer.Add(new opcServerReadWriteClass { serverName = "B", accessName = "", writeDelay = 75 });
        // bModify and nServerPos are set before Show so the form already has them when it loads;
        // pos picks the entry whose own names a modify may keep.
        var form = new opcServerReadRegisterForm { bModify = modify, nServerPos = pos };
        form.textBox_ServerName.Text = server;
        form.textBox_accessName.Text = access;
        form.Show();
        return form;
    }

    [Theory]
    [InlineData(false, 0, "", "x", false)]      // empty name
    [InlineData(false, 0, "A", "x", false)]     // duplicate server name
    [InlineData(false, 0, "C", "a", false)]     // duplicate access name
    [InlineData(true, 0, "A", "a", true)]       // its own names in modify mode
    [InlineData(true, 1, "A", "x", false)]      // another entry's name in modify mode
    [InlineData(true, 1, "B", "a", false)]      // another entry's access name in modify mode
    [InlineData(false, 0, "C", "", true)]       // an empty access name is never a duplicate
    public void R1_RegisterChecksEntry(bool modify, int pos, string server, string access, bool passes)
    {
        var form = Dialog(modify, pos, server, access);
        // A rejected entry must raise exactly one other form, its message, and leave DialogResult
        // at None; for example (false, 0, "A", "x") clashes with entry 0's server name, giving 1
        // and None.
        int messages = WithDialogs(() => Find(form, "button_Register").PerformClick());
        Assert.Equal(passes ? 0 : 1, messages);
        Assert.Equal(passes ? DialogResult.OK : DialogResult.None, form.DialogResult);
        form.Dispose();
    }

    [Fact]
    public void R1_EnterKeyRegisters()
    {
        var form = Dialog(false, 0, "C", "c");
        // OnKeyDown is protected, so it is called through reflection; Invoke still dispatches to
        // the form's override, as if Return were pressed.
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { new KeyEventArgs(Keys.Return) });
        Assert.Equal(DialogResult.OK, form.DialogResult);
    }

    [Theory]
    [InlineData("ko-KR", "등록", "수정")]
    [InlineData("ja-JP", "登録", "修正")]
    [InlineData("zh-CN", "登记", "修改")]
    [InlineData("en-US", "Register", "Modify")]
    public void R1_CaptionFollowsUiLanguage(string culture, string add, string modify)
    {
        CultureInfo old = Thread.CurrentThread.CurrentUICulture;
        // The UI culture is set before any form is built, since the caption is expected to be
        // chosen then; finally restores the old culture so later tests are unaffected.
        Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
        try
        {
            foreach (bool bModify in new[] { false, true })
                using (var form = Dialog(bModify, 0, "", ""))
                    Assert.Equal(bModify ? modify : add, Find(form, "button_Register").Text);
        }
        finally
        {
            Thread.CurrentThread.CurrentUICulture = old;
        }
    }

    [Fact]
    public void R2_BrowseFillsServerName()
    {
        const string url = "opc.tcp://localhost:48414/discovery";
        AddressSpace device = AddressSpace.Start(url);
        try
        {
            var form = Dialog(false, 0, "", "");
            // The browse button opens FormSelectServer; the handler checks that discovery lists
            // only the device's URL, picks it and presses OK, after which the URL must be in the
            // name box.
            WithDialogs(() => Find(form, "button_serverNameBrowser").PerformClick(), f =>
            {
                var select = (FormSelectServer)f;
                Assert.Equal(new object[] { url }, select.listBox_Servers.Items.Cast<object>());
                select.listBox_Servers.SelectedIndex = 0;
                select.button_OK.PerformClick();
            });
            Assert.Equal(url, form.textBox_ServerName.Text);
            form.Dispose();
        }
        finally
        {
            device.Stop();
        }
    }

    [Fact]
    public void R3_ViewShowsWriteDelay()
    {
        var form = Dialog(true, 1, "B", "");
        string shown = null;
        // Entry 1 is server B with a write delay of 75, which the view form must show as "Write
        // Delay: 75 ms".
        WithDialogs(() => Find(form, "button_ViewWriteDelay").PerformClick(), f =>
        {
            var view = (opcServerViewWriteDelayForm)f;
            shown = view.label_ServerName.Text + "; " + view.label_WriteDelay.Text;
        });
        Assert.Equal("Server Name: B; Write Delay: 75 ms", shown);
        form.Dispose();
    }

    [Fact]
    public void T1_WorkerThreadUpdatesReachUiThread()
    {
        var form = new Form();
        var label = new Label();
        var button = new Button();
        var bar = new ProgressBar();
        var rtb = new RichTextBox();
        form.Controls.AddRange(new Control[] { label, button, bar, rtb });
        form.Show();
        // found is written by the worker and read only after the worker has finished.
        int uiThread = Thread.CurrentThread.ManagedThreadId, found = 0;
        // The thread that each change ran on, recorded by the controls' change events.
        var changes = new System.Collections.Concurrent.ConcurrentQueue<Tuple<string, int>>();
        EventHandler record(string what) => (s, e) => changes.Enqueue(Tuple.Create(what, Thread.CurrentThread.ManagedThreadId));
        label.TextChanged += record("label");
        button.EnabledChanged += record("button");
        // Invalidated takes its own handler type, so the EventHandler is attached through its
        // Invoke method.
        bar.Invalidated += record("bar").Invoke;
        rtb.TextChanged += record("rich text");
        var worker = Task.Run(() =>
        {
            // This checks that the helpers really run off the UI thread and so have to marshal
            // each change onto it; a failure here surfaces through GetResult below.
            Assert.NotEqual(uiThread, Thread.CurrentThread.ManagedThreadId);
            ThreadCrossingHandle.SetLabelText(label, "ready");
            ThreadCrossingHandle.SetButtonState(button, false);
            ThreadCrossingHandle.SetMinimumValueOfProgressBar(bar, 2);
            ThreadCrossingHandle.SetMaxmiumValueOfProgressBar(bar, 10);
            ThreadCrossingHandle.SetProgressBarValue(bar, 5);
            ThreadCrossingHandle.SetPerformStep(bar);
            ThreadCrossingHandle.SetRichTextBoxText(rtb, "alpha beta gamma");
            // Searching for "beta" from index 0 in "alpha beta gamma" must give 6.
            found = ThreadCrossingHandle.SetRichTextFind(rtb, "beta", 0, RichTextBoxFinds.None);
            ThreadCrossingHandle.CloseForm(form);
            ThreadCrossingHandle.DisposeFormThreadSafe(form);
        });
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // The UI thread pumps messages while it waits; if it blocked instead, helpers that Invoke
        // onto it would wait forever.
        while (!worker.IsCompleted && DateTime.UtcNow < deadline)
            Application.DoEvents();
        Assert.True(worker.IsCompleted, "the worker's updates did not finish within 30 s");
        // GetResult rethrows any assertion or exception raised inside the worker.
        worker.GetAwaiter().GetResult();
        // Distinct and sorted, because each event may fire more than once and in any order.
        Assert.Equal(new[] { "bar", "button", "label", "rich text" }, changes.Select(c => c.Item1).Distinct().OrderBy(c => c));
        Assert.All(changes, c => Assert.Equal(uiThread, c.Item2));
        Assert.Equal("ready", label.Text);
        Assert.False(button.Enabled);
        // Step 1 and Value 6 are expected, one step above the 5 set before SetPerformStep.
        Assert.Equal(new[] { 2, 10, 1, 6 }, new[] { bar.Minimum, bar.Maximum, bar.Step, bar.Value });
        Assert.Equal("alpha beta gamma", rtb.Text);
        Assert.Equal(6, found);
        Assert.True(form.IsDisposed);
    }
}
