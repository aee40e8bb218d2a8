using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace Vocalise.Player
{
    // Старт: сцена и кадры по 60 в секунду до Ctrl+C или Application.Quit.
    public static class Program
    {
        private static volatile bool _stop;

        public static void Main()
        {
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                _stop = true;
            };

            using var scene = SceneBuilder.Build();
            const float frame = 1f / 60f;
            var clock = Stopwatch.StartNew();
            double next = 0;
            while (!Engine.QuitRequested)
            {
                Engine.Step(frame);
                if (_stop) Application.Quit();
                next += frame;
                double wait = next - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
        }
    }
}
