using UnityEngine;
using Xunit;

namespace Vocalise.Tests
{
    public class DialogTests
    {
        // Диалог программы: пустой плейлист не запускается.
        private static Dialog OpenDialog()
        {
            // Assert.Single fails if no dialog shows after one frame, or if more than one is open.
            ApplicationData.playlistController.StartPlaylist();
            TestScene.Frames(1);
            return Assert.Single(TestScene.Dialogs());
        }

        [Fact]
        public void DialogClosesOnItsOkButton()
        {
            using (TestScene.Start(firstStart: false))
            {
                var dialog = OpenDialog();
                // The dialog's only button is cancelButton, labelled Ok.
                Assert.Equal("Ok", dialog.cancelButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
                dialog.cancelButton.onClick.Invoke();
                TestScene.Frames(1);
                Assert.Empty(TestScene.Dialogs());
            }
        }

        [Fact]
        public void DialogClosesOnEscape()
        {
            using (TestScene.Start(firstStart: false))
            {
                OpenDialog();
                Input.Press(KeyCode.Escape);
                TestScene.Frames(1);
                Assert.Empty(TestScene.Dialogs());
            }
        }

        [Fact]
        public void DialogClosesByItselfAfterThreeSeconds()
        {
            using (TestScene.Start(firstStart: false))
            {
                OpenDialog();
                // It must still be open at 2.9 s and gone by 3.1 s.
                TestScene.Seconds(2.9f);
                Assert.Single(TestScene.Dialogs());
                TestScene.Seconds(0.2f);
                Assert.Empty(TestScene.Dialogs());
            }
        }

        [Fact]
        public void NewDialogClosesTheOneBefore()
        {
            using (TestScene.Start(firstStart: false))
            {
                var first = OpenDialog();
                // A missing track raises its own error dialog, which must replace the open one
                // rather than stack on it.
                ApplicationData.KARAOKECONTROLLER.StartKFN("/no/such/track.kfn");
                TestScene.Frames(2);
                var dialog = Assert.Single(TestScene.Dialogs());
                Assert.NotSame(first, dialog);
                Assert.StartsWith("Не удалось открыть трек /no/such/track.kfn", dialog.messageText.text);
            }
        }
    }
}
