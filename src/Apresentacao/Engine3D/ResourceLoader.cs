/*
 * Extracts an assembly's embedded resources into files under the system temp directory, rebuilding
 * a folder path from each dotted resource name. LoadText and LoadFont then read those files by the
 * same relative path, so Init must run for the owning assembly first. LoadFont also initialises
 * stb_truetype on the bytes and converts the vertical metrics to pixels for the requested size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using StbTrueTypeSharp;
using static StbTrueTypeSharp.StbTrueType;

namespace Solribex.Apresentacao.Engine3D;

public static class ResourceLoader
{
    public static string TemporaryPath { get => tempPath; }

    private static string tempPath = Path.GetTempPath();

    private static HashSet<Assembly> assemblyList = new HashSet<Assembly>();

    /// <summary>
    /// Inicializa o sistema de recurso
    /// </summary>
    /// <param name="assembly"></param>
    public static void Init(Assembly assembly)
    {
        // Returns early for a null assembly or one already in assemblyList.
        if (assembly == null) return;
        if (assemblyList.Contains(assembly)) return;



        // Get the embedded resources associated with the specified assembly.
        var resources = assembly.GetManifestResourceNames();
        foreach (var item in resources)
        {
            // This resource name is skipped and gets no file.
            if (item == "!AvaloniaResources")
                continue;
            string embeddedPath = item;
            string assemblyName = assembly.GetName().Name;

            // Example: in assembly "App", "App.Shaders.basic.vert" becomes "Shaders.basic.vert",
            // then "Shaders/basic/vert", and then "Shaders/basic.vert" after its last slash is
            // turned back into a dot.
            string filePath = item.Replace(assemblyName + ".", string.Empty, StringComparison.OrdinalIgnoreCase);
            filePath = filePath.Replace('.', '/');
            var fileExIndex = filePath.LastIndexOf('/');
            // With no slash, the name had no dot left and is used as it is.
            if (fileExIndex >= 0)
            {
                filePath = string.Concat(filePath.AsSpan(0, fileExIndex), ".", filePath.AsSpan(fileExIndex + 1));
            }
            GenerateTempFiles(assembly, embeddedPath, filePath);
        }

    }

    public static string LoadText(string filePath)
    {
        // The relative path resolves under tempPath, where Init wrote the file.
        return File.ReadAllText(Path.Combine(tempPath, filePath));
    }
    public static unsafe FontData LoadFont(string filePath, float fontSize)
    {
        FontData fontData = new FontData();

        // The font bytes are kept in FontData.Data next to Info, because glyph queries read from
        // the font data. stb_truetype keeps a raw pointer to them, so they go on the pinned heap,
        // where the garbage collector never moves them.
        byte[] fileBuffer = File.ReadAllBytes(Path.Combine(tempPath, filePath));
        byte[] fontBuffer = GC.AllocateUninitializedArray<byte>(fileBuffer.Length, pinned: true);
        fileBuffer.CopyTo(fontBuffer, 0);
        //
        // Inicializando as fontes 
        //
        stbtt_fontinfo fontInfo = new stbtt_fontinfo();
        fixed (byte* ptr = fontBuffer)
        {
            stbtt_InitFont(fontInfo, ptr, 0);
        }

        int ascent = 0;
        int descent = 0;
        int lineGap = 0;
        stbtt_GetFontVMetrics(fontInfo, &ascent, &descent, &lineGap);

        // Line height in font units. stb_truetype's descent is usually negative, so ascent 800,
        // descent -200 and gap 90 give 1090.
        int lineHeight = ascent - descent + lineGap;

        // This factor maps font units to pixels so that ascent minus descent equals fontSize.
        float scale = stbtt_ScaleForPixelHeight(fontInfo, fontSize);
        //
        // Montando os dados da fonte 
        //
        fontData.FontSize = fontSize;
        fontData.Scale = scale;
        // Adding 0.5 before the int cast rounds a positive value to the nearest integer. Descent
        // subtracts 0.5 instead because the cast truncates toward zero: -4.3 minus 0.5 is -4.8,
        // which becomes -4.
        fontData.Ascent = (int)((ascent * scale) + 0.5f);
        fontData.Descent = (int)((descent * scale) - 0.5f);
        fontData.LineHeight = (int)((lineHeight * scale) + 0.5f);
        fontData.Info = fontInfo;
        fontData.Data = fontBuffer;

        return fontData;
    }

    private static void GenerateTempFiles(Assembly assembly, string embeddedPath, string filePath)
    {
        // Creates the folder that the rebuilt path needs before the file is opened.
        var _path = Path.GetDirectoryName(Path.Combine(tempPath, filePath));
        if (!Directory.Exists(_path))
        {
            Directory.CreateDirectory(_path);
        }

        using (var stream = assembly.GetManifestResourceStream(embeddedPath))
        {
            // FileMode.Create overwrites an existing file, so each extraction replaces the
            // previous content.
            using (var fileStream = File.Open(Path.Combine(tempPath, filePath), FileMode.Create))
            {
                stream.CopyTo(fileStream);
            }
        }
    }
}
