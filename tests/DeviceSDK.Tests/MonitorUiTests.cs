/*
 * Checks that a monitor started with a form as owner raises its text and record events on that
 * form's thread. A separate thread runs the form's message loop and starts the monitor once the
 * form is shown; the record handler stops the monitor and closes the form, which ends
 * Application.Run so the join can return.
 */
using System.Threading;
using System.Windows.Forms;
using DeviceSDK;
using Xunit;

[Collection("Reader")]
public class MonitorUiTests
{
    [Fact]
    public void MonitorEventsRunOnTheOwnerControlsThread()
    {
        Reader.Use("ID64=123456789A", "BT");
        using (BTHandPos oDev = Reader.Open(new BTHandPos("COM1", 9600)))
        {
            // The starting values differ, so the asserts fail if a handler never ran.
            int nUiThread = 0, nTextThread = -1, nRecordThread = -1;
            Thread oUi = new Thread(() =>
            {
                Form oForm = new Form();
                nUiThread = Thread.CurrentThread.ManagedThreadId;
                oDev.TTFMonitor.TextNotify += (oSrc, strLine) => nTextThread = Thread.CurrentThread.ManagedThreadId;
                oDev.TTFMonitor.RecordNotify += (oSrc, oRecord) =>
                {
                    nRecordThread = Thread.CurrentThread.ManagedThreadId;
                    // The monitor thread waits in Invoke for this handler; Stop must not wait on it.
                    oDev.TTFMonitor.Stop();
                    oForm.Close();
                };
                oForm.Shown += (oSender, oArgs) => oDev.TTFMonitor.Start(oForm);
                Application.Run(oForm);
            });
            oUi.Start();
            Assert.True(oUi.Join(10000));
            Assert.Equal(nUiThread, nTextThread);
            Assert.Equal(nUiThread, nRecordThread);
        }
    }
}
