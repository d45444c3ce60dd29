using System.Diagnostics;

namespace Solribex.Apresentacao.Engine3D.Util;

/// <summary>
/// Measures one span between Begin and End. DeltaTime keeps the last finished span until the next
/// End.
/// </summary>
public static class Time
{
    private static Stopwatch stopwatch = new Stopwatch();
    private static float deltaTime = 0;
    public static float DeltaTime { get => deltaTime; }

    /// <summary>
    /// Início da contagem do tempo
    /// </summary>
    public static void Begin()
    {
        // Restart already starts the stopwatch, so the following Start has no effect.
        stopwatch.Restart();
        stopwatch.Start();
    }

    /// <summary>
    /// Fim da contagem do tempo
    /// </summary>
    public static void End()
    {
        stopwatch.Stop();
        // Ticks divided by Frequency gives seconds. For example, 16,667 ticks at 1,000,000 Hz is
        // about 0.0167 s.
        deltaTime = (float)(stopwatch.ElapsedTicks / (double)Stopwatch.Frequency);
    }
}
