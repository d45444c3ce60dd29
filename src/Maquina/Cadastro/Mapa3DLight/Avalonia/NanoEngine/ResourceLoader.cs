/*
 * Extracts an assembly's embedded resources into the system temporary folder, then loads text,
 * fonts, images and glTF models from there. Init walks the manifest resource names, turns each one
 * into a relative file path and copies the resource to that path under TemporaryPath. Every loader
 * combines its relative path with the same folder, so Init must have run for the assembly that
 * carries a file before that file is loaded. LoadModel reads the glTF and its buffer files, then
 * ParseScene walks the first scene recursively into a NodeData tree. Each mesh primitive in that
 * tree becomes a MeshData paired with a MaterialData.
 */
using System.Reflection;
using System.Numerics;
using Solribex.Mathematics.Model;
using StbImageSharp;
using StbTrueTypeSharp;
using glTFLoader;
using Schema = glTFLoader.Schema;

namespace Solribex.Maquina.Cadastro.Mapa3DLight.Avalonia.NanoEngine;

/// <summary>
/// Surface values for one primitive. The constructor's defaults (white albedo, metallic and
/// roughness 0.5, AO 1) remain when the primitive has no material.
/// </summary>
public struct MaterialData
{
	public Vector4 Albedo;
	public float Metallic;
	public float Roughness;
	public float AO;

    public MaterialData()
    {
		Albedo = new Vector4(1.0f);
		Metallic = 0.5f;
		Roughness = 0.5f;
		AO = 1.0f;
    }
}

/// <summary>
/// A node of the loaded scene tree. Meshes and Materials are parallel lists, so entry i of one
/// matches entry i of the other.
/// </summary>
public class NodeData
{
    public string Name;
    public Transform Transform;
    public List<MeshData> Meshes;
    public List<MaterialData> Materials;
    public NodeData? Parent;
    public List<NodeData> Children;

    public NodeData(string name)
    {
        Name = name;
		Children = new();
        Materials = new();
        Meshes = new();
        // Parent stays null only for the scene root; ParseScene and ParseSceneTree set it for
        // every other node.
        Parent = null;
        Transform = new();
    }
}

public static class ResourceLoader
{
	public static string TemporaryPath => tempPath;

	static string tempPath = Path.GetTempPath();
	/// <summary>
	/// Assemblies already extracted, so a second Init for the same assembly does no work.
	/// </summary>
	static HashSet<Assembly> assemblyList = new HashSet<Assembly>();

	/// <summary>
	/// A null assembly is ignored.
	/// </summary>
	public static void Init(Assembly assembly)
	{
		if (assembly == null) return;
		if (assemblyList.Contains(assembly)) return;
		assemblyList.Add(assembly);
		var resourceNames = assembly.GetManifestResourceNames();
		for(var i = 0; i < resourceNames.Length; i++)
		{
			// Resources with this name are skipped and never written to disk.
			if (resourceNames[i] == "!AvaloniaResources") continue;
			System.Diagnostics.Debug.WriteLine("In: " + resourceNames[i]);
			var embeddedPath = resourceNames[i];
			var assemblyName = assembly.GetName().Name!;
			var filePath = resourceNames[i];
			// The resource name becomes a path. The assembly name and its dot are removed
			// (compared without case), every dot turns into a slash, and then the last slash turns
			// back into a dot to keep the extension. For assembly App, App.Assets.ui.vs becomes
			// Assets/ui/vs and then Assets/ui.vs. App.Assets.my.font.ttf becomes
			// Assets/my/font.ttf, so dots inside a name become folders.
			filePath = filePath.Replace(assemblyName + ".", string.Empty, StringComparison.OrdinalIgnoreCase).Replace('.', '/');

			int lastSlash = filePath.LastIndexOf('/');
			if(lastSlash >= 0)
			{
				filePath = filePath[..lastSlash] + "." + filePath[(lastSlash + 1)..];
			}
			System.Diagnostics.Debug.WriteLine("Embedded Path: " + embeddedPath);
			System.Diagnostics.Debug.WriteLine("File Path: " + filePath);

			GenerateTempFiles(assembly, embeddedPath, filePath);
		}
	}

	/// <summary>
	/// Reads the whole file as text from the extraction folder.
	/// </summary>
	public static string LoadText(string filePath)
	{
		var fullFilePath = Path.Combine(tempPath, filePath);
		return File.ReadAllText(fullFilePath);
	}

	/// <summary>
	/// Reads a TrueType file and computes its vertical metrics in pixels for the requested
	/// fontSize.
	/// </summary>
	public static unsafe FontData LoadFont(string filePath, float fontSize)
	{
		FontData fontData = new();

		var fullFilePath = Path.Combine(tempPath, filePath);
		// stb_truetype keeps a raw pointer to the bytes, so they go on the pinned heap, where the
		// garbage collector never moves them.
		var fileBytes = File.ReadAllBytes(fullFilePath);
		var fontBytes = GC.AllocateUninitializedArray<byte>(fileBytes.Length, pinned: true);
		fileBytes.CopyTo(fontBytes, 0);
		var fontInfo = new StbTrueType.stbtt_fontinfo();

		fixed (byte* data = fontBytes)
		{
			StbTrueType.stbtt_InitFont(fontInfo, data, 0);
		}

		int ascent;
		int descent;
		int line_gap;
		StbTrueType.stbtt_GetFontVMetrics(fontInfo, &ascent, &descent, &line_gap);

		// stb_truetype reports descent as a negative value, so subtracting it adds the part of the
		// glyphs below the baseline.
		var line_height = ascent - descent + line_gap;
		var scale = StbTrueType.stbtt_ScaleForPixelHeight(fontInfo, fontSize);

		fontData.FontSize = fontSize;
		fontData.Scale = scale;
		// Metrics are scaled to pixels and rounded: positive values get +0.5 and are then
		// truncated, and the negative descent gets −0.5. With ascent 1900, descent −500, line gap
		// 100 and scale 0.01, the results are Ascent 19, Descent −5 (−5.5 truncated toward zero)
		// and LineHeight 25.
		fontData.Ascent = (int)(ascent * scale + 0.5f);
		fontData.Descent = (int)(descent * scale - 0.5f);
		fontData.LineHeight = (int)(line_height * scale + 0.5f);
		fontData.Info = fontInfo;
		// The pinned array is stored in FontData, so it lives as long as the font info that points
		// into it.
		fontData.Data = fontBytes;

		return fontData;
	}

	public static ImageData LoadImage(string filePath)
	{
		ImageData imageData = new();
		var fullFilePath = Path.Combine(tempPath, filePath);
		using var fileStream = File.OpenRead(fullFilePath);
		// Pixels are always decoded to four RGBA channels, whatever the file stores, which is why
		// ImageFormat is fixed to RGBA.
		var image = ImageResult.FromStream(fileStream, ColorComponents.RedGreenBlueAlpha);

		imageData.Data	= image.Data;
		imageData.Width = (uint)image.Width;
		imageData.Height = (uint)image.Height;
        imageData.ImageFormat = ImageFormat.RGBA;
		return imageData;
	}

	public static NodeData LoadModel(string filePath)
	{
		var fullFilePath = Path.Combine(tempPath, filePath);
		var gltf = Interface.LoadModel(fullFilePath);
		var buffers = new List<byte[]>();
		var parentDirectory = Path.GetDirectoryName(fullFilePath)!;

		// A model with no buffers array skips this loop, because a null length makes the
		// comparison false. Each buffer URI is read as a file path relative to the model's folder.
		for (var i = 0; i < gltf.Buffers?.Length; i++)
		{
			var buffer = gltf.Buffers[i];
			buffers.Add(File.ReadAllBytes(Path.Combine(parentDirectory, buffer.Uri)));
		}

		return ParseScene(gltf, buffers);
	}

	/// <summary>
	/// Only the first scene is read; its top-level nodes become children of a root node named after
	/// the scene.
	/// </summary>
	private static NodeData ParseScene(Schema.Gltf gltf, List<byte[]> buffers)
	{
		NodeData sceneRoot = new(gltf.Scenes[0].Name);
		for(var i = 0; i < gltf.Scenes[0].Nodes.Length; i++)
		{
			var node = ParseSceneTree(gltf, gltf.Nodes[gltf.Scenes[0].Nodes[i]], buffers);
			node.Parent = sceneRoot;
			sceneRoot.Children.Add(node);
		}
		return sceneRoot;
	}

	/// <summary>
	/// Depth-first: a node is converted before its children, which keep the glTF child order and
	/// point back to it as Parent.
	/// </summary>
	private static NodeData ParseSceneTree(Schema.Gltf gltf, Schema.Node node, List<byte[]> buffers)
	{
		var nodeData = ParseSceneNode(gltf, node, buffers);
		if(node.Children != null)
		{
			for(var i = 0; i < node.Children.Length; i++)
			{
				var child = ParseSceneTree(gltf, gltf.Nodes[node.Children[i]], buffers);
				child.Parent = nodeData;
				nodeData.Children.Add(child);
			}
		}

		return nodeData;
	}

	/// <summary>
	/// The local transform comes from the node's translation, rotation and scale arrays. Rotation
	/// is read in x, y, z, w order, the order used by both glTF and Quaternion.
	/// </summary>
	private static NodeData ParseSceneNode(Schema.Gltf gltf, Schema.Node node, List<byte[]> buffers)
	{
		NodeData nodeData = new(node.Name);

		Transform transform = new();
		transform.Position = new Vector3(node.Translation[0], node.Translation[1], node.Translation[2]);
		transform.Rotation = new Quaternion(node.Rotation[0], node.Rotation[1], node.Rotation[2], node.Rotation[3]);
		transform.Scale = new Vector3(node.Scale[0], node.Scale[1], node.Scale[2]);
		nodeData.Transform = transform;

		// Nodes without a mesh keep the empty lists from the constructor.
		if (node.Mesh != null)
		{
			var mesh = gltf.Meshes[(int)node.Mesh];
			var (meshDatas, materialData) = ParseMeshData(mesh, gltf, buffers);
			nodeData.Meshes = meshDatas;
			nodeData.Materials = materialData;
		}

		return nodeData;
	}

	/// <summary>
	/// Builds one MeshData and one MaterialData per primitive, in the same order. Names get an
	/// index suffix only when there are several primitives: a mesh Cube with two primitives gives
	/// Cube (0) and Cube (1).
	/// </summary>
	private static Tuple<List<MeshData>, List<MaterialData>> ParseMeshData(Schema.Mesh mesh, Schema.Gltf gltf, List<byte[]> buffers)
	{
		List<MeshData> meshDatas = new();
		List<MaterialData> materialsData = new();
		for (var index = 0; index < mesh.Primitives.Length; index++)
		{
			MeshData meshData = new();
			meshData.Name = (mesh.Primitives.Length == 1) ? mesh.Name : (mesh.Name + " (" + index.ToString() + ")");
			var meshPrimitive = mesh.Primitives[index];

			float[]? positions = null;
			float[]? normals = null;

			if (meshPrimitive.Attributes.ContainsKey("POSITION"))
			{
				var accessor = gltf.Accessors[meshPrimitive.Attributes["POSITION"]];
				// Buffer.BlockCopy counts bytes, so the copy assumes float data starting at the
				// buffer view offset. Only an interleaved view is shared, so only there does the
				// accessor's own byte offset apply.
				positions = new float[accessor.Count * GetComponentCount(accessor.Type)];
				if (accessor.BufferView != null)
				{
					var bufferView = gltf.BufferViews[(int)accessor.BufferView];
					var buffer = buffers[bufferView.Buffer];
					if(bufferView.ByteStride != null)
					{
						// Interleaved: each element sits at its own stride, past the accessor's offset.
						var elementSize = (int)GetComponentCount(accessor.Type) * sizeof(float);
						// With a 24-byte stride, view offset 0, accessor offset 12 and VEC3 data,
						// element e is copied from byte 12 + 24e, 12 bytes at a time.
						for (var e = 0; e < accessor.Count; e++)
							System.Buffer.BlockCopy(buffer, bufferView.ByteOffset + accessor.ByteOffset + e * (int)bufferView.ByteStride, positions, e * elementSize, elementSize);
					}
					else
					{
						// Tightly packed data: the whole view is copied in one call, starting at
						// the view's offset.
						System.Buffer.BlockCopy(buffer, bufferView.ByteOffset, positions, 0, bufferView.ByteLength);	
					}
				}
			}

			// Normals are read the same way as positions, with the same two layouts.
			if (meshPrimitive.Attributes.ContainsKey("NORMAL"))
			{
				var accessor = gltf.Accessors[meshPrimitive.Attributes["NORMAL"]];
				normals = new float[accessor.Count * GetComponentCount(accessor.Type)];
				if (accessor.BufferView != null)
				{
					var bufferView = gltf.BufferViews[(int)accessor.BufferView];
					var buffer = buffers[bufferView.Buffer];
					if(bufferView.ByteStride != null)
					{
						// Interleaved: each element sits at its own stride, past the accessor's offset.
						var elementSize = (int)GetComponentCount(accessor.Type) * sizeof(float);
						for (var e = 0; e < accessor.Count; e++)
							System.Buffer.BlockCopy(buffer, bufferView.ByteOffset + accessor.ByteOffset + e * (int)bufferView.ByteStride, normals, e * elementSize, elementSize);
					}
					else
					{
						System.Buffer.BlockCopy(buffer, bufferView.ByteOffset, normals, 0, bufferView.ByteLength);
					}
				}
			}

			if(positions == null) System.Diagnostics.Debug.Assert(false, "Invalid mesh format");

			// Positions and normals are paired by index, so each normal array must be at least as
			// long as the positions array. Normals are optional in glTF; without them they stay zero.
			var vertices = new VertexData[positions!.Length / 3];
			// Every three floats form one vertex, so the position data is read as VEC3.
			for(var i = 0; i < positions!.Length; i += 3)
			{
				vertices[i/3].Position.X = positions[i];
				vertices[i/3].Position.Y = positions[i + 1];
				vertices[i/3].Position.Z = positions[i + 2];

				vertices[i/3].Normal.X = normals?[i] ?? 0.0f;
				vertices[i/3].Normal.Y = normals?[i + 1] ?? 0.0f;
				vertices[i/3].Normal.Z = normals?[i + 2] ?? 0.0f;
			}

			meshData.Vertices = vertices;
			// Primitives without indices leave meshData.Indices unset.
			if(meshPrimitive.Indices != null)
			{
				var accessor = gltf.Accessors[(int)meshPrimitive.Indices];
				if(accessor.BufferView != null)
				{
					var bufferView = gltf.BufferViews[(int)accessor.BufferView];
					var buffer = buffers[bufferView.Buffer];
					uint[]? indices = null;
					// 16-bit indices are widened so that both supported widths come out as uint[].
					// Any other index type asserts and leaves Indices null.
					if(accessor.ComponentType == Schema.Accessor.ComponentTypeEnum.UNSIGNED_SHORT)
					{
						var tmp = new ushort[accessor.Count];
						System.Buffer.BlockCopy(buffer, bufferView.ByteOffset, tmp, 0, bufferView.ByteLength);
						indices = tmp.Select(x => (uint)x).ToArray();
					}
					else if(accessor.ComponentType == Schema.Accessor.ComponentTypeEnum.UNSIGNED_INT)
					{
						var tmp = new uint[accessor.Count];
						System.Buffer.BlockCopy(buffer, bufferView.ByteOffset, tmp, 0, bufferView.ByteLength);
						indices = tmp;
					}
					else
					{
						System.Diagnostics.Debug.Assert(false, "Invalid index format ...");
					}

					meshData.Indices = indices;
				}
			}

			MaterialData materialData = new();
			if (meshPrimitive.Material != null)
			{
				var material = gltf.Materials[(int)meshPrimitive.Material];
				// The base color factor becomes the albedo RGBA, metallic and roughness come from
				// the PBR factors, and AO is fixed at 1.
				materialData.Albedo = new Vector4(material.PbrMetallicRoughness.BaseColorFactor[0],
												  material.PbrMetallicRoughness.BaseColorFactor[1],
												  material.PbrMetallicRoughness.BaseColorFactor[2],
												  material.PbrMetallicRoughness.BaseColorFactor[3]);
				materialData.Metallic = material.PbrMetallicRoughness.MetallicFactor;
				materialData.Roughness = material.PbrMetallicRoughness.RoughnessFactor;
				materialData.AO = 1.0f;
			}
			else
			{
				// Without a material, the constructor defaults stay in place and a debug assertion
				// fires.
				System.Diagnostics.Debug.Assert(false, "Using defuault material ...");
			}

			meshDatas.Add(meshData);
			materialsData.Add(materialData);
		}

		return new Tuple<List<MeshData>, List<MaterialData>>(meshDatas, materialsData);
	}

	/// <summary>
	/// Number of components per accessor element. Matrices count all their entries (MAT3 is 9), and
	/// an unknown type gives 0, which makes the attribute arrays empty.
	/// </summary>
	private static uint GetComponentCount(Schema.Accessor.TypeEnum type)
	{
		switch (type)
		{
			case Schema.Accessor.TypeEnum.SCALAR:
				return 1;
			case Schema.Accessor.TypeEnum.VEC2:
				return 2;
			case Schema.Accessor.TypeEnum.VEC3:
				return 3;
			case Schema.Accessor.TypeEnum.VEC4:
				return 4;
			case Schema.Accessor.TypeEnum.MAT2:
				return 4;
			case Schema.Accessor.TypeEnum.MAT3:
				return 9;
			case Schema.Accessor.TypeEnum.MAT4:
				return 16;
			default:
				return 0;
		}
	}

	/// <summary>
	/// Creates the target folder if needed and writes the resource with FileMode.Create, so a file
	/// left by an earlier run is overwritten.
	/// </summary>
	private static void GenerateTempFiles(Assembly assembly, string embeddedPath, string filePath)
	{
		var filePathDirectory = Path.GetDirectoryName(Path.Combine(tempPath, filePath))!;	
		if(!Directory.Exists(filePathDirectory))
		{
			Directory.CreateDirectory(filePathDirectory);	
		}

		using(Stream resourceStream = assembly.GetManifestResourceStream(embeddedPath)!)
		{
			var tempFileName = Path.Combine(tempPath, filePath);
			using (FileStream fileStream = File.Open(tempFileName, FileMode.Create))
			{
                resourceStream.CopyTo(fileStream);
			}
		}
	}
}
