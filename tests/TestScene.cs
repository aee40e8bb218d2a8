using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;
using Vocalise.Player;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Vocalise.Tests
{
    // Сцена программы для тестов: данные во временной папке, кадры шагает тест.
    public static class TestScene
    {
        public const float Frame = 1f / 60f;

        [ModuleInitializer]
        internal static void UseTempConfig()
        {
            string dir = Path.Combine(Path.GetTempPath(), "vocalise-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        }

        // Старт программы; firstStart — будто программу запускают впервые (настройки пусты).
        public static SceneBuilder Start(bool firstStart = true)
        {
            Engine.Init();
            if (firstStart) PlayerPrefs.DeleteAll();
            PlayerPrefs.SetInt("checkUpdateToggle", 0);
            PlayerPrefs.Save();
            var scene = SceneBuilder.Build();
            Frames(1);
            return scene;
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Engine.Step(Frame);
        }

        public static void Seconds(float seconds) => Frames((int)Math.Ceiling(seconds / Frame));

        // Кадры, пока не выполнится условие (с паузой для фоновой работы).
        public static void Until(Func<bool> condition, float timeoutSeconds = 10f)
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
                Engine.Step(Frame);
                Thread.Sleep(5);
            }
        }

        public static Dialog[] Dialogs() => UnityEngine.Object.FindObjectsByType<Dialog>(FindObjectsSortMode.None);
    }
}
