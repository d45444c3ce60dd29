/*
 * Measures one span: Begin restarts the stopwatch, and End stops it and stores the elapsed seconds
 * as ticks divided by Frequency. For example, 166,667 ticks at 10,000,000 per second give about
 * 0.0167. DeltaTime stays 0 until the first End.
 */
using System.Diagnostics;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

internal static class Time
{
    private static Stopwatch stopwatch = new Stopwatch();
    private static float deltaTime;

    public static float DeltaTime
    {
        get { return deltaTime; }
    }

    public static void Begin()
    {
        stopwatch.Restart();
        stopwatch.Start();
    }

    public static void End()
    {
        stopwatch.Stop();
        deltaTime = (float)(stopwatch.ElapsedTicks / (double)Stopwatch.Frequency);
    }
}
