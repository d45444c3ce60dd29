/*
 * Builds the uniform names for 32 legend ranges once, such as ranges[3].min, so each lookup
 * returns a stored string; an index outside 0 to 31 throws.
 */
namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

public static class ShaderString
{
	private static string[] legendColor;
	private static string[] legendMin;
	private static string[] legendMax;

	static ShaderString() {
		legendColor = new string[32];
		legendMin = new string[32];
		legendMax = new string[32];
		for (var i = 0; i < 32; i++) {
			legendColor[i] = $"ranges[{i}].color";
			legendMin[i] = $"ranges[{i}].min";
			legendMax[i] = $"ranges[{i}].max";
		}
	}

	public static string GetColor(int i) => legendColor[i];

	public static string GetMin(int i) => legendMin[i];

	public static string GetMax(int i) => legendMax[i];

}
