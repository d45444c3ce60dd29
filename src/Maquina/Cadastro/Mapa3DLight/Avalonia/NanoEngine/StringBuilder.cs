/*
 * A fixed-capacity character buffer for building text without growing; once the array is full,
 * further appends are silently dropped. Buffer and Length match the array and count that
 * Renderer2D.DrawText takes.
 */
using System.Numerics;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

/// <summary>
/// As a struct, each copy shares the array but keeps its own position, so pass it by reference to
/// keep the appends.
/// </summary>
internal struct StringBuilder
{
    private char[] buffer;
    private int    position;

    public StringBuilder(int size) {
        buffer = new char[size];
        position = 0;
    }

    public int Length => position;
    public char[] Buffer => buffer;

    /// <summary>
    /// Only the count is reset; old characters stay in the array until they are overwritten.
    /// </summary>
    public void Clear() => position = 0;

    public void Append(char c)
    {
        if (position < buffer.Length)
            buffer[position++] = c;
    }

    public void Append(string str)
    {
        if (str == null) return;
        foreach (char c in str)
        {
            if (position >= buffer.Length) return;
            buffer[position++] = c;
        }
    }

    public void Append(int value)
    {
        // 16 characters hold any int; the longest, int.MinValue, needs 11.
        Span<char> span = stackalloc char[16];
        if (value.TryFormat(span, out int charsWritten)) {
            Append(span[0..charsWritten]);
        }
    }

    public void Append(float value, string format)
    {
        Span<char> span = stackalloc char[32];
        if (value.TryFormat(span, out int charsWritten, format)) Append(span[0..charsWritten]);
    }

    public void Append(Span<char> span) {
        // Copies only as many characters as still fit.
        var size = Math.Min(span.Length, buffer.Length - position);
        span[0..size].CopyTo(buffer.AsSpan(position));
        position += size;
    }

    /// <summary>
    /// Writes HH:MM:SS from whole seconds. For example, 3725.9 becomes 3725, which is 1 h 2 min 5
    /// s, written 01:02:05.
    /// </summary>
    public void AppendFormatTime(float seconds)
    {
        var total_seconds = (int) MathF.Floor(seconds);
        var hours = total_seconds / 3600;
        var minutes = (total_seconds % 3600) / 60;
        var remaining_seconds = total_seconds % 60;
        Append((hours / 10).ToString());
        Append((hours % 10).ToString());
        Append(':');
        Append((minutes / 10).ToString());
        Append((minutes % 10).ToString());
        Append(':');
        Append((remaining_seconds / 10).ToString());
        Append((remaining_seconds % 10).ToString());
    }
}
