/*
 * Opens the server register dialog on a new or an existing entry of opcBasic.arrOpcServer, copies
 * the edited names back on OK and prints every entry with its write delay.
 */
using System;
using System.Windows.Forms;
using OpcClient;

namespace PanelHost
{
    /// <summary>The dialog part of the host: register a new server entry, or modify one.</summary>
    static class FormHost
    {
        internal static int Run(int modifyIndex)
        {
            // The host's list of registered servers, as it would load it.
            opcBasic.arrOpcServer.Add(new opcServerReadWriteClass { serverName = "opc.tcp://localhost:4840", accessName = "Device", writeDelay = 100 });
            var form = new opcServerReadRegisterForm();
            // A negative index means add: a fresh entry is edited and appended only on OK;
            // otherwise the stored entry itself is changed in place.
            opcServerReadWriteClass entry = modifyIndex >= 0 ? (opcServerReadWriteClass)opcBasic.arrOpcServer[modifyIndex] : new opcServerReadWriteClass();
            form.bAdd = modifyIndex < 0;
            form.bModify = modifyIndex >= 0;
            // Clamped so that add mode passes 0, e.g. -1 becomes 0.
            form.nServerPos = Math.Max(modifyIndex, 0);
            form.textBox_ServerName.Text = entry.serverName;
            form.textBox_accessName.Text = entry.accessName;
            if (form.ShowDialog() == DialogResult.OK)
            {
                entry.serverName = form.textBox_ServerName.Text;
                entry.accessName = form.textBox_accessName.Text;
                if (modifyIndex < 0)
                    opcBasic.arrOpcServer.Add(entry);
            }
            foreach (opcServerReadWriteClass server in opcBasic.arrOpcServer)
                Console.WriteLine(server.serverName + " | " + server.accessName + " | write delay " + server.writeDelay + " ms");
            return 0;
        }
    }
}
