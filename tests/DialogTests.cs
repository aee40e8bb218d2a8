using UnityEngine;
using Xunit;

namespace Vocalise.Tests
{
    public class DialogTests
    {
        [Fact]
        public void DialogClosesOnItsOkButton()
        {
            using (TestScene.Start())
            {
                var dialog = Assert.Single(TestScene.Dialogs());
                Assert.Equal("Ok", dialog.cancelButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
                dialog.cancelButton.onClick.Invoke();
                TestScene.Frames(1);
                Assert.Empty(TestScene.Dialogs());
            }
        }

        [Fact]
        public void DialogClosesOnEscape()
        {
            using (TestScene.Start())
            {
                Assert.Single(TestScene.Dialogs());
                Input.Press(KeyCode.Escape);
                TestScene.Frames(1);
                Assert.Empty(TestScene.Dialogs());
            }
        }

        [Fact]
        public void DialogClosesByItselfAfterThreeSeconds()
        {
            using (TestScene.Start())
            {
                TestScene.Seconds(2.9f - Time.time);
                Assert.Single(TestScene.Dialogs());
                TestScene.Seconds(0.2f);
                Assert.Empty(TestScene.Dialogs());
            }
        }

        [Fact]
        public void NewDialogClosesTheOneBefore()
        {
            using (TestScene.Start())
            {
                var welcome = Assert.Single(TestScene.Dialogs());
                ApplicationData.playlistController.StartPlaylist();
                TestScene.Frames(2);
                var dialog = Assert.Single(TestScene.Dialogs());
                Assert.NotSame(welcome, dialog);
                Assert.Equal("Плейлист пуст!", dialog.messageText.text);
            }
        }
    }
}
