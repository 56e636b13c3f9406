/*
 * Checks that ProgressDialog.Run returns its work delegate's result or rethrows that delegate's
 * exception unchanged, and that clicking the dialog's only button cancels the token passed to the
 * work.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using MelvaTix.WordAddIn.UI;
using Xunit;

public class UiTests
{
    [Fact]
    public void ProgressDialogGivesBackTheWorksResultOrItsException()
    {
        Assert.Equal(42, ProgressDialog.Run(null, "result", token => 42));
        InvalidOperationException failure = new InvalidOperationException("failed");
        Assert.Same(failure, Assert.Throws<InvalidOperationException>(() => ProgressDialog.Run<int>(null, "failure", token => { throw failure; })));
    }

    [Fact]
    public void ProgressDialogCancelReachesTheWork()
    {
        bool cancelled = ProgressDialog.Run(null, "cancel", token =>
        {
            Form dialog = Application.OpenForms.OfType<ProgressDialog>().Single();
            // The click is posted to the dialog's thread with BeginInvoke while the work blocks
            // below on the token.
            dialog.BeginInvoke(new Action(() => dialog.Controls.OfType<Button>().Single().PerformClick()));
            // If the token is never cancelled, WaitOne returns false after ten seconds and the
            // test fails.
            return token.WaitHandle.WaitOne(10000);
        });
        Assert.True(cancelled);
    }
}
