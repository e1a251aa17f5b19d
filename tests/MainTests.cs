using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EformActiveX;
using Xunit;

namespace Tests
{
    public class MainTests
    {
        [Fact]
        public void InitWithoutPadSitesMousePictureBox()
        {
            Main main = new Main();
            main.Init();
            PictureBox box = Assert.Single(main.Controls.OfType<PictureBox>());
            Assert.Same(main.GetPictureBox(), box);
            Assert.Equal(new Size(240, 128), box.Size);
            Assert.Equal(Color.White, box.BackColor);
        }
    }
}
