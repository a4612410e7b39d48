using System.Windows.Forms;
using Xunit;

namespace BelleLix.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainOpensTheBorderlessWindow()
        {
            MainForm form = Ui.Form;
            Assert.Equal("Toy参数柜体工具安装器", form.Text);
            Assert.Equal(630, form.Width);
            Assert.Equal(515, form.Height);
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
        }
    }
}
