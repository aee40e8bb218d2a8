using UnityEngine;
using Xunit;

namespace Vocalise.Tests
{
    public class SceneTests
    {
        [Fact]
        public void SceneStartsAndRunsFramesWithoutException()
        {
            // Opened before Start, so exceptions raised during startup are captured too.
            using var exceptions = new LogCapture(LogType.Exception);
            using (TestScene.Start())
            {
                TestScene.Seconds(2f);
            }
            Assert.Empty(exceptions.Messages);
        }

        [Fact]
        public void WelcomeDialogShowsOncePerVersion()
        {
            using (TestScene.Start(firstStart: true))
            {
                var welcome = Assert.Single(TestScene.Dialogs());
                Assert.Equal("Добро пожаловать в Vocalise " + ApplicationData.CurrentVersion, welcome.titleText.text);
            }
            // No settings are cleared here, so what the first start saved must suppress the
            // welcome dialog. The two blocks must stay in this order.
            using (TestScene.Start(firstStart: false))
            {
                Assert.Empty(TestScene.Dialogs());
            }
        }
    }
}
