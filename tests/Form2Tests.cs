/*
 * Shows a Form2, sets its message and checks that it lands in the form's only TextBox, then clicks
 * the OK button and expects the form disposed.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ComInterfaceForLorbenor.Tests
{
    public class Form2Tests
    {
        [Fact]
        public void ShowsTheMessageAndOkDisposesTheWindow()
        {
            Form2 form = new Form2();
            form.Show();
            form.setmessage("串口 COM3 已打开");
            Assert.Equal("串口 COM3 已打开", form.Controls.OfType<TextBox>().Single().Text);

            form.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
            Assert.True(form.IsDisposed);
        }
    }
}
