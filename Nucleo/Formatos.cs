/*
 * Turns byte counts, transfer rates and durations into short text, using a comma as the decimal
 * separator.
 */
using System.Globalization;

namespace DranoDex.Nucleo;

/// <summary>Números em texto, no jeito brasileiro (vírgula decimal).</summary>
public static class Formatos
{
    private static readonly NumberFormatInfo Numeros = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };
    private static readonly string[] Unidades = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>1536 vira "1,5 KB".</summary>
    public static string Bytes(long bytes)
    {
        double valor = bytes;
        var unidade = 0;
        // Divides by 1024 until the value is under 1024 or the unit is TB. For example, 1536
        // becomes 1.5 after one step, with the unit KB.
        while (Math.Abs(valor) >= 1024 && unidade < Unidades.Length - 1) { valor /= 1024; unidade++; }
        // Values under 1024 print the raw integer. Values of 100 or more drop the decimal: 150000
        // becomes 146.48, which prints as "146 KB".
        return unidade == 0 ? $"{bytes} B" : valor.ToString(valor >= 100 ? "0" : "0.0", Numeros) + " " + Unidades[unidade];
    }

    public static string Velocidade(double bytesPorSegundo) => Bytes((long)bytesPorSegundo) + "/s";

    /// <summary>"1 h 05 min", "3 min 20 s" ou "45 s".</summary>
    public static string Tempo(TimeSpan tempo)
    {
        // Rounds up and clamps negative durations to zero, so 0.2 s shows "1 s". For example, 3725
        // s gives "1 h 02 min".
        var segundos = (long)Math.Ceiling(Math.Max(0, tempo.TotalSeconds));
        if (segundos >= 3600) return $"{segundos / 3600} h {segundos % 3600 / 60:00} min";
        if (segundos >= 60) return $"{segundos / 60} min {segundos % 60:00} s";
        return $"{segundos} s";
    }
}
