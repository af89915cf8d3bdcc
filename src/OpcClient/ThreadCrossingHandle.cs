/*
 * Lets worker threads change WinForms controls, which may only be touched on the thread that
 * created them. Each helper runs its change through the control's Invoke when needed, or directly
 * when already on that thread. The Label, ToolStrip, ProgressBar, Button, Form and general Control
 * helpers check InvokeRequired first. The RichTextBox, WebBrowser and PictureBox helpers always
 * call Invoke, which runs inline when called from the UI thread. Invoke is synchronous, so each
 * call returns only after the change is made, and exceptions raised on the UI thread come back to
 * the caller.
 */
using System.Drawing;
using System.Windows.Forms;

namespace OpcClient
{
    public static class ThreadCrossingHandle
    {
        public static void SetLabelText(Label inputLabel, string sText)
        {
            if (inputLabel.InvokeRequired)
            {
                MethodInvoker mi = delegate { inputLabel.Text = sText; };
                inputLabel.Invoke(mi);
            }
            else
            {
                inputLabel.Text = sText;
            }
        }


        /// <summary>
        /// A ToolStripLabel is not a Control and has no InvokeRequired of its own, so its owning
        /// ToolStrip is used to marshal; the label must already sit on a ToolStrip.
        /// </summary>
        public static void SetLabelText(ToolStripLabel inputLabel, string sText)
        {
            if (inputLabel.Owner.InvokeRequired)
            {
                MethodInvoker mi = delegate { inputLabel.Text = sText; };
                inputLabel.Owner.Invoke(mi);
            }
            else
            {
                inputLabel.Text = sText;
            }
        }

        /// <summary>
        /// Also forces Step to 1, so later SetPerformStep calls advance by exactly one unit; if
        /// this is never called, PerformStep uses whatever Step the bar already has.
        /// </summary>
        public static void SetMaxmiumValueOfProgressBar(ProgressBar pb, int iValue)
        {
            if (pb.InvokeRequired)
            {
                MethodInvoker mi = delegate
                {
                    pb.Maximum = iValue;
                    pb.Step = 1;
                };
                pb.Invoke(mi);
            }
            else
            {
                pb.Maximum = iValue;
                pb.Step = 1;
            }
        }

        public static void SetButtonState(Button bt, bool bState)
        {
            if (bt.InvokeRequired)
            {
                MethodInvoker mi = delegate
                {
                    bt.Enabled = bState;
                };
                bt.Invoke(mi);
            }
            else
            {
                bt.Enabled = bState;
            }
        }

        /// <summary>
        /// Like the ToolStripLabel overload, this marshals through Owner and needs the button to be
        /// placed on a ToolStrip.
        /// </summary>
        public static void SetButtonState(ToolStripButton bt, bool bState)
        {
            if (bt.Owner.InvokeRequired)
            {
                MethodInvoker mi = delegate
                {
                    bt.Enabled = bState;
                };
                bt.Owner.Invoke(mi);
            }
            else
            {
                bt.Enabled = bState;
            }
        }

        public static void SetLabelVisibility(Label inputLabel, bool bState)
        {
            if (inputLabel.InvokeRequired)
            {
                MethodInvoker mi = delegate
                {
                    inputLabel.Visible = bState;
                    // Update repaints at once, so the change shows even if the UI thread goes on
                    // with long work before it handles its next paint message.
                    inputLabel.Update();
                };
                inputLabel.Invoke(mi);
            }
            else
            {
                inputLabel.Visible = bState;
                inputLabel.Update();
            }
        }

        public static void SetProgressBarVisibility(ProgressBar pb, bool bState)
        {
            if (pb.InvokeRequired)
            {
                MethodInvoker mi = delegate
                {
                    pb.Visible = bState;
                    pb.Update();
                };
                pb.Invoke(mi);
            }
            else
            {
                pb.Visible = bState;
                pb.Update();
            }
        }

        public static void SetMinimumValueOfProgressBar(ProgressBar pb, int iValue)
        {
            if (pb.InvokeRequired)
            {
                MethodInvoker mi = delegate
                {
                    pb.Minimum = iValue;
                };
                pb.Invoke(mi);
            }
            else
            {
                pb.Minimum = iValue;
            }
        }

        /// <summary>
        /// With Maximum 50 set through SetMaxmiumValueOfProgressBar, fifty calls take Value from 0
        /// to 50; PerformStep stops at Maximum and does not throw.
        /// </summary>
        public static void SetPerformStep(ProgressBar pb)
        {
            if (pb.InvokeRequired)
            {
                MethodInvoker mi = delegate
                {
                    pb.PerformStep();
                    pb.Update();
                };
                pb.Invoke(mi);
            }
            else
            {
                pb.PerformStep();
                pb.Update();
            }
        }

        public static void CloseForm(Form f)
        {
            if (f.InvokeRequired)
            {
                MethodInvoker mi = delegate { f.Close(); };
                f.Invoke(mi);
            }
            else
            {
                f.Close();
            }
        }
        /// <summary>
        /// The IsDisposed check comes first because Invoke on an already disposed form fails;
        /// calling this twice is therefore harmless.
        /// </summary>
        public static void DisposeFormThreadSafe(Form f)
        {
            if (!f.IsDisposed)
            {
                if (f.InvokeRequired)
                {
                    MethodInvoker mi = delegate
                    {
                        // Hiding before Dispose takes the form off screen before its child
                        // controls are torn down.
                        f.Visible = false;
                        f.Dispose();
                    };
                    f.Invoke(mi);
                }
                else
                {
                    f.Visible = false;
                    f.Dispose();
                }
            }
        }

        public static void SetControlFocus(Control c)
        {
            if (c.InvokeRequired)
            {
                MethodInvoker mi = delegate { c.Focus(); };
                c.Invoke(mi);
            }
            else
            {
                c.Focus();
            }
        }

        public static void SetControlTag(Control c, object tag)
        {
            if (c.InvokeRequired)
            {
                MethodInvoker mi = delegate { c.Tag = tag; };
                c.Invoke(mi);
            }
            else
            {
                c.Tag = tag;
            }
        }

        public static void DisposeControl(Control c)
        {
            if (!c.IsDisposed)
            {
                if (c.InvokeRequired)
                {
                    MethodInvoker mi = delegate { c.Dispose(); };
                    c.Invoke(mi);
                }
                else
                {
                    c.Dispose();
                }
            }
        }

        /// <summary>
        /// iValue must lie between Minimum and Maximum, or the Value setter throws on the UI thread
        /// and Invoke raises that exception in the caller.
        /// </summary>
        public static void SetProgressBarValue(ProgressBar pb, int iValue)
        {
            if (pb.InvokeRequired)
            {
                MethodInvoker mi = delegate
                {
                    pb.Value = iValue;
                    pb.Update();
                };
                pb.Invoke(mi);
            }
            else
            {
                pb.Value = iValue;
                pb.Update();
            }
        }

        public static void SetRichTextBoxText(RichTextBox rtb, string sText)
        {
            rtb.Invoke(new MethodInvoker(delegate
            {
                // An empty string goes through Clear rather than a Text assignment; any other
                // value replaces the whole text.
                if (sText != "")
                {
                    rtb.Text = sText;
                }
                else
                {
                    rtb.Clear();
                }
            }));
        }

        public static void SetRichTextBoxPaintTransparent(RichTextBox rtb)
        {
            rtb.Invoke(new MethodInvoker(delegate
            {
                // Leaves the whole text selected, so a later SetRichTextPaintBackColor without a
                // new selection would recolour everything.
                rtb.SelectAll();
                rtb.SelectionBackColor = Color.Transparent;
            }));
        }

        public static void SetRichTextSelect(RichTextBox rtb, int iStart, int iLength)
        {
            rtb.Invoke(new MethodInvoker(delegate { rtb.Select(iStart, iLength); }));
        }

        /// <summary>
        /// Returns the match index, or -1 when no match or when the search is skipped. Because Find
        /// selects what it matches, this pairs with SetRichTextPaintBackColor for highlighting.
        /// </summary>
        public static int SetRichTextFind(RichTextBox rtb, string sFind, int iStartPosition, RichTextBoxFinds options)
        {
            int iFind = -1;
            rtb.Invoke(new MethodInvoker(delegate
            {
                // The search runs only if the pattern could still fit after the start; with text
                // length 10 and "abc", start 7 gives 10 >= 10 and searches, start 8 gives 10 >= 11
                // and returns -1 untouched.
                if (rtb.Text.Length >= iStartPosition + sFind.Length)
                {
                    iFind = rtb.Find(sFind, iStartPosition, options);
                }
            }));
            return iFind;
        }

        public static string GetRichTextText(RichTextBox rtb)
        {
            // The captured local is filled inside the delegate; since Invoke waits, it holds the
            // result by the time it is returned. Empty text yields "".
            string sText = "";
            rtb.Invoke(new MethodInvoker(delegate
            {
                if (rtb.Text != "" && rtb.Text != null)
                {
                    sText = rtb.Text;
                }
            }));
            return sText;
        }

        public static string GetRichTextSelectedText(RichTextBox rtb)
        {
            string sText = "";
            rtb.Invoke(new MethodInvoker(delegate
            {
                if (rtb.SelectedText != "" && rtb.SelectedText != null)
                {
                    sText = rtb.SelectedText;
                }
            }));
            return sText;
        }

        public static int GetRichTextTextLength(RichTextBox rtb)
        {
            // An empty box leaves the default 0 in place.
            int iLength = 0;
            rtb.Invoke(new MethodInvoker(delegate
            {
                if (rtb.Text != "" && rtb.Text != null)
                {
                    iLength = rtb.Text.Length;
                }
            }));
            return iLength;
        }

        /// <summary>
        /// Colours only the current selection, so call SetRichTextSelect or SetRichTextFind first
        /// to choose the range.
        /// </summary>
        public static void SetRichTextPaintBackColor(RichTextBox rtb, Color color)
        {
            rtb.Invoke(new MethodInvoker(delegate
            {
                rtb.SelectionBackColor = color;
            }));
        }
        /// <summary>
        /// Reads the Document on the UI thread and hands the reference back to the caller; it is
        /// null if no document has loaded.
        /// </summary>
        public static HtmlDocument GetWebBrowserDocument(WebBrowser wb)
        {
            HtmlDocument htmlDoc = null;
            wb.Invoke(new MethodInvoker(delegate
            {
                htmlDoc = wb.Document;
            }));
            return htmlDoc;
        }
        public static void SetWebBrowserNavigate(WebBrowser wb, string sUrl)
        {
            wb.Invoke(new MethodInvoker(delegate
            {
                // Any current document stream is disposed before navigation, even when sUrl is
                // empty and no navigation follows.
                if (wb.DocumentStream != null)
                {
                    wb.DocumentStream.Dispose();
                }

                if (sUrl != "")
                {
                    // The check is case-sensitive and needs more than four characters: "doc.pdf"
                    // becomes "doc.pdf#toolbar=0&navpanes=0", while "doc.PDF" or ".pdf" alone stay
                    // unchanged.
                    if (sUrl.Length > 4 && sUrl.Substring(sUrl.Length - 4)==".pdf")
                    {
                        sUrl = sUrl + "#toolbar=0&navpanes=0";
                    }
                    wb.Navigate(sUrl);
                }
            }));
        }

        /// <summary>
        /// The bitmap is assigned by reference and the previous Image is left as it was, so the
        /// caller keeps charge of both bitmaps' lifetimes.
        /// </summary>
        public static void SetPictureBoxImage(PictureBox pct, Bitmap bitmap)
        {
            pct.Invoke(new MethodInvoker(delegate
            {
                pct.Image = bitmap;
            }));
        }
        public static void SetPictureBoxBackColor(PictureBox pct, Color color)
        {
            pct.Invoke(new MethodInvoker(delegate
            {
                pct.BackColor= color;
            }));
        }
    }
}
