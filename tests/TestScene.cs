using System;
using System.Collections.Generic;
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
            // The folder is per process, so test processes running at once don't share settings.
            string dir = Path.Combine(Path.GetTempPath(), "vocalise-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(dir);
            // A module initializer runs before any other code in this assembly, so the program
            // sees these variables from its first call.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            // Серверы производителя недоступны: HTTPS уходит на закрытый порт этой машины.
            Environment.SetEnvironmentVariable("HTTPS_PROXY", $"http://127.0.0.1:{FreePort()}");
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. After Stop nothing listens there, so
            // connections are refused.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Старт программы; firstStart — будто программу запускают впервые (настройки пусты).
        // settings — настройки, сохранённые до старта.
        public static SceneBuilder Start(bool firstStart = true, bool checkUpdates = false, Action settings = null)
        {
            Engine.Init();
            // Queries still running from a previous scene must finish before settings are cleared.
            WhenDatabaseIdle();
            ApplicationData.globalKaraokeLists.Clear();
            if (firstStart) PlayerPrefs.DeleteAll();
            // Set on every start, so the update check is off unless asked for.
            PlayerPrefs.SetInt("checkUpdateToggle", checkUpdates ? 1 : 0);
            // Runs after DeleteAll, so these values survive a first start.
            settings?.Invoke();
            // Saved before Build, which reads the settings.
            PlayerPrefs.Save();
            var scene = SceneBuilder.Build();
            // Waits for the queries the startup itself launches.
            WhenDatabaseIdle();
            return scene;
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Engine.Step(Frame);
        }

        /// <summary>
        /// Rounded up, never down: 0.3 s / (1/60) gives 18 frames, and 2 s gives 120.
        /// </summary>
        public static void Seconds(float seconds) => Frames((int)Math.Ceiling(seconds / Frame));

        // Кадры, пока не выполнится условие (с паузой для фоновой работы).
        public static void Until(Func<bool> condition, float timeoutSeconds = 10f)
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            // The condition is checked first, so no frame runs if it already holds. The timeout is
            // wall-clock time, not frames.
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
                Engine.Step(Frame);
                Thread.Sleep(5);
            }
        }

        // Запросы SQL при старте и после действий закончились: база свободна десять кадров подряд.
        public static void WhenDatabaseIdle()
        {
            int idle = 0;
            Until(() =>
            {
                Thread.Sleep(10);
                // Any busy check resets the count. One idle moment between two queries is not
                // enough; ten idle checks in a row are needed.
                return (idle = SQL.PlaylistStatic.isBusy || SQL.PlaylistsInfo.isBusy ? 0 : idle + 1) >= 10;
            });
        }

        // Вызов SQL программы, когда база свободна; кадры идут, пока он не завершится.
        public static T Sql<T>(Func<Cysharp.Threading.Tasks.UniTask<T>> call)
        {
            // Waiting first keeps the call from interleaving with other queries.
            WhenDatabaseIdle();
            var awaiter = call().GetAwaiter();
            Until(() => awaiter.IsCompleted);
            // GetResult rethrows the call's exception.
            return awaiter.GetResult();
        }

        public static void Sql(Func<Cysharp.Threading.Tasks.UniTask> call)
        {
            WhenDatabaseIdle();
            var awaiter = call().GetAwaiter();
            Until(() => awaiter.IsCompleted);
            awaiter.GetResult();
        }

        public static string TempDir()
        {
            // A new folder for every call. It is not deleted afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "vocalise-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Touch(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Creates missing parent folders and overwrites an existing file with empty content.
            File.WriteAllText(path, "");
            return path;
        }

        public static Dialog[] Dialogs() => UnityEngine.Object.FindObjectsByType<Dialog>(FindObjectsSortMode.None);
    }

    // Сообщения журнала указанного типа, пока захват открыт.
    public sealed class LogCapture : IDisposable
    {
        private readonly LogType _type;
        private readonly List<string> _messages = new List<string>();

        public LogCapture(LogType type)
        {
            _type = type;
            Application.logMessageReceived += OnLog;
        }

        public string[] Messages
        {
            // Returns a copy, so later messages don't change an array already taken.
            get { lock (_messages) return _messages.ToArray(); }
        }

        private void OnLog(string message, string stackTrace, LogType type)
        {
            // Only the exact log type is kept.
            if (type == _type) lock (_messages) _messages.Add(message);
        }

        /// <summary>
        /// Must be disposed, or the handler stays attached after the test.
        /// </summary>
        public void Dispose() => Application.logMessageReceived -= OnLog;
    }
}
