/*
 * Asks the local user, through a Windows Forms window, to approve or decline linking this server
 * to a named practice, and returns the answer as a task. ConfirmServerLinkAsync starts a dedicated
 * STA thread, builds the form there with BuildForm, and runs its message loop until the form
 * closes. Buttons, Enter and Escape, closing the window and a countdown timer all race to set one
 * TaskCompletionSource, and only the first result counts. A blank practice name, or an exception
 * on the dialog thread, yields Error.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BS_Auth.Model.Utilities
{
    public enum ConfirmationResult
    {
        Approved,
        Declined,
        TimedOut,
        Error
    }

    /// <summary>
    ///  Utility to confirm the linking of this server to a practice.
    /// The dialog is displayed on an STA thread and the result is returned as a Task&lt;ConfirmationResult&gt;.
    /// </summary>
    public static class ConfirmDialog
    {
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
        public static Task<ConfirmationResult> ConfirmServerLinkAsync(string serverName, string practiceName, TimeSpan? timeout = null)
        {
            // RunContinuationsAsynchronously stops awaiting code from running inline on the dialog
            // thread when TrySetResult is called from there.
            var tcs = new TaskCompletionSource<ConfirmationResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            var effectiveTimeout = timeout ?? DefaultTimeout;
            // A blank practice name completes the task with Error at once, and no thread or window
            // is created.
            if (string.IsNullOrWhiteSpace(practiceName))
            {
                tcs.SetResult(ConfirmationResult.Error);
                return tcs.Task;
            }

            var thread = new Thread(() =>
            {
                Form dialog = null;
                System.Windows.Forms.Timer closeTimer = null;
                try
                {
                    // The callback reads dialog, which is assigned only after BuildForm returns.
                    // This works because the callback can fire only once Application.Run is
                    // pumping messages, which happens after the assignment.
                    dialog = BuildForm(serverName ?? string.Empty, practiceName, result =>
                    {
                        // Called from UI thread when user chooses.
                        tcs.TrySetResult(result);
                        try
                        {
                            if (dialog != null && !dialog.IsDisposed)
                            {
                                // BeginInvoke queues the close until the current handler returns.
                                // The close raises FormClosing, which calls this callback again
                                // with Declined, and TrySetResult ignores that second result.
                                dialog.BeginInvoke(new Action(() => dialog.Close()));
                            }
                        }
                        catch
                        {
                        }
                    });

                    // Auto-close timer
                    closeTimer = new System.Windows.Forms.Timer();
                    // This timer ticks on this thread's message loop, and the default of 30
                    // seconds becomes 30000 ms. A timeout under 1 ms makes the Interval setter
                    // throw, which the catch turns into Error.
                    closeTimer.Interval = (int)effectiveTimeout.TotalMilliseconds;
                    closeTimer.Tick += (s, e) =>
                    {
                        closeTimer.Stop();
                        // The window is closed here only if the timeout was the first result, and
                        // the Declined that the close raises is then ignored.
                        if (tcs.TrySetResult(ConfirmationResult.TimedOut))
                        {
                            try
                            {
                                if (dialog != null && !dialog.IsDisposed)
                                {
                                    dialog.BeginInvoke(new Action(() => dialog.Close()));
                                }
                            }
                            catch
                            {
                            }
                        }
                    };
                    closeTimer.Start();

                    // Blocks this thread in the message loop until the form closes, and the thread
                    // then ends.
                    Application.Run(dialog);
                }
                catch (Exception ex)
                {
                    tcs.TrySetResult(ConfirmationResult.Error);
                    try
                    {
                        if (dialog != null && !dialog.IsDisposed)
                        {
                            dialog.BeginInvoke(new Action(() => dialog.Close()));
                        }
                    }
                    catch { }
                    Trace.TraceError("ConfirmDialog UI thread error: " + ex);
                }
                finally
                {
                    // Whichever path ended the loop, the timer and the form are disposed on the
                    // thread that created them.
                    try
                    {
                        closeTimer?.Stop();
                        closeTimer?.Dispose();
                    }
                    catch
                    {
                    }

                    try
                    {
                        dialog?.Dispose();
                    }
                    catch { }
                }
            });

            // As a background thread, an open dialog does not keep the process alive at exit.
            // Windows Forms needs STA, and it must be set before Start.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            return tcs.Task;
        }

        private static Form BuildForm(string serverName, string practiceName, Action<ConfirmationResult> onDecision)
        {
            var form = new Form
            {
                Width = 820,
                Height = 300,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                Text = "Confirm Server Link",
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = true,
                TopMost = true
            };

            // The label spans the client width with a 16-pixel margin on each side. With
            // UseMnemonic off, an ampersand in either name shows as written.
            var label = new Label
            {
                AutoSize = false,
                Left = 16,
                Top = 16,
                Width = form.ClientSize.Width - 32,
                Height = 130,
                Font = new Font(SystemFonts.DialogFont.FontFamily, 10f),
                TextAlign = ContentAlignment.MiddleLeft,
                UseMnemonic = false
            };

            // Show placeholder when serverName is empty
            var displayServer = string.IsNullOrWhiteSpace(serverName) ? "<this server>" : serverName;
            label.Text = $"This server '{displayServer}' is going to be linked to the practice:\r\n\r\n\"{practiceName}\".\r\n\r\n Do you approve?";

            form.Controls.Add(label);

            // Placing Approve at width − 260 and Decline at width − 130, each 120 pixels wide,
            // leaves a 10-pixel gap between them and a 10-pixel right margin. A Top of height − 64
            // puts their bottom edges 28 pixels above the bottom of the form.
            var btnApprove = new Button
            {
                Text = "Approve",
                Width = 120,
                Height = 36,
                Left = form.ClientSize.Width - 260,
                Top = form.ClientSize.Height - 64,
                Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
                BackColor = Color.FromArgb(28, 181, 171),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnApprove.FlatAppearance.BorderSize = 0;
            btnApprove.Click += (s, e) => onDecision?.Invoke(ConfirmationResult.Approved);

            var btnDecline = new Button
            {
                Text = "Decline",
                Width = 120,
                Height = 36,
                Left = form.ClientSize.Width - 130,
                Top = form.ClientSize.Height - 64,
                Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
                BackColor = Color.FromArgb(28, 181, 171),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnDecline.FlatAppearance.BorderSize = 0;
            btnDecline.Click += (s, e) => onDecision?.Invoke(ConfirmationResult.Declined);

            form.Controls.Add(btnApprove);
            form.Controls.Add(btnDecline);

            // Escape -> decline, Enter -> approve
            form.KeyPreview = true;
            // Enter or Escape may arrive here or through AcceptButton and CancelButton below, but
            // only the first result recorded counts.
            form.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    onDecision?.Invoke(ConfirmationResult.Declined);
                }
                else if (e.KeyCode == Keys.Enter)
                {
                    onDecision?.Invoke(ConfirmationResult.Approved);
                }
            };

            // default: if closed externally, treat as declined
            form.FormClosing += (s, e) =>
            {
                try
                {
                    // This also fires when the window closes after a choice or a timeout, and by
                    // then a result is already set.
                    onDecision?.Invoke(ConfirmationResult.Declined);
                }
                catch { }
            };

            // Reposition buttons when shown (keeps them right aligned)
            form.Shown += (s, e) =>
            {
                // Recomputes the positions from the client size actually shown, which can differ
                // from the size set in the initializer.
                btnApprove.Left = form.ClientSize.Width - 260;
                btnApprove.Top = form.ClientSize.Height - 64;
                btnDecline.Left = form.ClientSize.Width - 130;
                btnDecline.Top = form.ClientSize.Height - 64;
            };

            form.AcceptButton = btnApprove;
            form.CancelButton = btnDecline;

            return form;
        }
    }
}
