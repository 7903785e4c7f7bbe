using System.Linq;
using Sylevik.App;
using Sylevik.App.Ui;
using Xunit;

namespace Sylevik.Tests
{
    [Collection(FormsCollection.Name)]
    public class NavigationTests
    {
        // An account without an e-mail (a trial session, or the preview's paywall state) shows
        // the plain profile row; the e-mail label is only for the Email mode.
        [Fact]
        public void AccountWithoutEmailBuildsTheSideNavWithTheProfileRow()
        {
            using (MainForm form = MainForm.CreateForPreview("paywall"))
            {
                SideNav nav = form.Controls.OfType<SideNav>().Single();
                Assert.Equal("Профиль", nav.ButtonOf(SideNavItem.Account).Text);
            }
        }
    }
}
