// The world file: a plain text description of a small world, read line by line, and the prefabs
// built from it. See README.md for the format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// One parsed "prefab" line. BuildPrefab turns it into a GameObject, and ApplySettings later
    /// applies its Settings.
    /// </summary>
    public sealed class PrefabSpec
    {
        public string Name;
        public Vector3 Size;
        public string[] Materials;
        /// <summary>
        /// Stays true unless the line says "collider none".
        /// </summary>
        public bool Collider = true;
        // Set by "wear": the prefab is a building piece (Piece and WearNTear).
        public bool Wear;
        /// <summary>
        /// Read by BuildPrefab only when Wear is set, as Health is.
        /// </summary>
        public WearNTear.MaterialType MaterialType;
        public float Health;
        /// <summary>
        /// Names are resolved by FindComponentType and added in list order, after the components
        /// BuildPrefab adds itself.
        /// </summary>
        public readonly List<string> Components = new List<string>();
        // Set by "set": public fields of the prefab's components, applied once every prefab exists.
        public readonly List<(string Component, string Field, string Value)> Settings = new List<(string, string, string)>();
        // Set by "sensor": the size of a trigger box around the mesh (a vine's support sensor).
        public Vector3 Sensor;
    }

    /// <summary>
    /// One "piece" line of the file, or a piece the player builds at run time.
    /// </summary>
    public sealed class PieceSpec
    {
        public string Prefab;
        public Vector3 Position;
        /// <summary>
        /// Degrees about the vertical axis; zero when the line gives no rotation.
        /// </summary>
        public float RotationY;
        // Health stored in the ZDO; NaN keeps the prefab's full health.
        public float Health = float.NaN;
    }

    public sealed class World
    {
        /// <summary>
        /// These defaults stand when the file has no "world" line.
        /// </summary>
        public string Name = "world";
        public long Uid = 1;
        public Vector3 PlayerPosition;
        public float PlayerRotationY;
        public readonly List<PrefabSpec> Prefabs = new List<PrefabSpec>();
        public readonly List<PieceSpec> Pieces = new List<PieceSpec>();

        /// <summary>
        /// Static, so materials are shared across every World loaded in the process, not only
        /// within one file.
        /// </summary>
        static readonly Dictionary<string, Material> s_materials = new Dictionary<string, Material>();

        /// <summary>
        /// Reads every line, skips blank and "#" lines, and parses the rest as space-separated
        /// words. Format, argument and missing-word index errors are rethrown as FormatException
        /// prefixed with the path and line, so an error on the third line of w.txt reads "w.txt:3:
        /// ...".
        /// </summary>
        public static World Load(string path)
        {
            var world = new World();
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                try
                {
                    world.ParseLine(line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
                {
                    throw new FormatException(path + ":" + (i + 1) + ": " + e.Message);
                }
            }
            // Checked only after all lines are read, so a piece may come before its prefab line.
            // Names compare exactly, with case.
            foreach (PieceSpec piece in world.Pieces)
                if (!world.Prefabs.Exists(p => p.Name == piece.Prefab))
                    throw new FormatException(path + ": piece uses unknown prefab '" + piece.Prefab + "'");
            return world;
        }

        void ParseLine(string[] w)
        {
            // A trimmed, non-empty line always yields at least one word, so w[0] exists.
            switch (w[0])
            {
                case "world":
                    // A later "world" line replaces an earlier one.
                    Name = w[1];
                    Uid = long.Parse(w[2], CultureInfo.InvariantCulture);
                    break;
                case "player":
                    // "player X Y Z [ROTY]"; the rotation keeps its zero default when omitted.
                    PlayerPosition = ParseVector(w, 1);
                    if (w.Length > 4) PlayerRotationY = ParseFloat(w[4]);
                    break;
                case "prefab":
                    Prefabs.Add(ParsePrefab(w));
                    break;
                case "piece":
                    // "piece PREFAB X Y Z", then optional words from index 5.
                    var piece = new PieceSpec { Prefab = w[1], Position = ParseVector(w, 2) };
                    // "health" consumes the following word; any other word is taken as a rotation,
                    // so the last one wins. "piece wall 0 0 0 90 health 50" gives RotationY 90 and
                    // Health 50. A trailing "health" throws on the index and is reported with its
                    // line.
                    for (int i = 5; i < w.Length; i++)
                    {
                        if (w[i] == "health") piece.Health = ParseFloat(w[++i]);
                        else piece.RotationY = ParseFloat(w[i]);
                    }
                    Pieces.Add(piece);
                    break;
                default:
                    throw new FormatException("unknown line '" + w[0] + "'");
            }
        }

        /// <summary>
        /// Options may come in any order. Repeating one overwrites its value, except "add" and
        /// "set", which accumulate.
        /// </summary>
        static PrefabSpec ParsePrefab(string[] w)
        {
            var spec = new PrefabSpec { Name = w[1] };
            for (int i = 2; i < w.Length; i++)
            {
                switch (w[i])
                {
                    case "size":
                        spec.Size = ParseVector(w, i + 1);
                        // Skips the three numbers just read; the loop's own increment then moves
                        // past the last of them.
                        i += 3;
                        break;
                    case "materials":
                        // The number of names sets the number of stacked slabs and submeshes
                        // BuildPrefab makes.
                        spec.Materials = w[++i].Split(',');
                        break;
                    case "collider":
                        spec.Collider = w[++i] switch
                        {
                            "box" => true,
                            "none" => false,
                            _ => throw new FormatException("collider is box or none")
                        };
                        break;
                    case "wear":
                        spec.Wear = true;
                        // Case-insensitive. An unknown name throws ArgumentException, which Load
                        // reports with the line.
                        spec.MaterialType = Enum.Parse<WearNTear.MaterialType>(w[++i], true);
                        spec.Health = ParseFloat(w[++i]);
                        break;
                    case "add":
                        spec.Components.AddRange(w[++i].Split(','));
                        break;
                    case "set":
                        string[] name = w[++i].Split('.');
                        // "Piece.m_name" splits into two parts; no dot, or more than one, is
                        // rejected.
                        if (name.Length != 2) throw new FormatException("set takes COMPONENT.FIELD VALUE");
                        spec.Settings.Add((name[0], name[1], w[++i]));
                        break;
                    case "sensor":
                        spec.Sensor = ParseVector(w, i + 1);
                        i += 3;
                        break;
                    default:
                        throw new FormatException("unknown prefab option '" + w[i] + "'");
                }
            }
            // "size 0 0 0" counts as no size. Materials must be present, since BuildPrefab indexes
            // them.
            if (spec.Size == Vector3.zero || spec.Materials == null) throw new FormatException("a prefab needs a size and materials");
            return spec;
        }

        static Vector3 ParseVector(string[] w, int at) => new Vector3(ParseFloat(w[at]), ParseFloat(w[at + 1]), ParseFloat(w[at + 2]));

        /// <summary>
        /// Invariant culture, so "1.5" parses the same under any system locale.
        /// </summary>
        public static float ParseFloat(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        // An inactive GameObject (it never wakes) with a box mesh standing on its pivot, one
        // stacked slab per material, and the game components the spec asks for.
        public static GameObject BuildPrefab(PrefabSpec spec)
        {
            var go = new GameObject(spec.Name);
            // Done before any component is added, so every component below is added to an inactive
            // object.
            go.SetActive(false);
            // Building pieces sit on the game's piece layer.
            go.layer = 10;
            go.AddComponent<ZNetView>();
            go.AddComponent<MeshFilter>().sharedMesh = BuildBoxMesh(spec.Name, spec.Size, spec.Materials.Length);
            var materials = new Material[spec.Materials.Length];
            for (int i = 0; i < materials.Length; i++) materials[i] = GetMaterial(spec.Materials[i]);
            go.AddComponent<MeshRenderer>().sharedMaterials = materials;
            if (spec.Collider)
            {
                var box = go.AddComponent<BoxCollider>();
                // Lifted by half the height so the box spans y 0 to Size.y, like the mesh; a size
                // of (2, 3, 2) gives a centre y of 1.5.
                box.center = new Vector3(0f, spec.Size.y * 0.5f, 0f);
                box.size = spec.Size;
            }
            // A zero sensor size means no sensor.
            if (spec.Sensor != Vector3.zero)
            {
                var sensor = go.AddComponent<BoxCollider>();
                sensor.isTrigger = true;
                // Centred on the same point as the solid box, with its own size.
                sensor.center = new Vector3(0f, spec.Size.y * 0.5f, 0f);
                sensor.size = spec.Sensor;
            }
            if (spec.Wear)
            {
                go.AddComponent<Piece>().m_name = spec.Name;
                var wear = go.AddComponent<WearNTear>();
                wear.m_materialType = spec.MaterialType;
                wear.m_health = spec.Health;
            }
            // An unknown name throws here, while the world is being built rather than loaded, so
            // the message carries no file line.
            foreach (string name in spec.Components) go.AddComponent(FindComponentType(name));
            return go;
        }

        // Sets the "set" fields on the prefab's components: numbers, flags, enums, text, or a
        // GameObject given by prefab name.
        public static void ApplySettings(GameObject prefab, PrefabSpec spec, Func<string, GameObject> findPrefab)
        {
            // Run only after every prefab is registered, so a GameObject field may name a prefab
            // defined later in the file.
            foreach (var (componentName, fieldName, value) in spec.Settings)
            {
                // Takes the first component of that type on the prefab root.
                Component component = prefab.GetComponent(FindComponentType(componentName)) ?? throw new FormatException(spec.Name + " has no " + componentName);
                System.Reflection.FieldInfo field = component.GetType().GetField(fieldName) ?? throw new FormatException(componentName + " has no field " + fieldName);
                Type type = field.FieldType;
                // GameObject fields are looked up by prefab name, and enums are matched without
                // case. Anything else goes through Convert.ChangeType with invariant culture, so
                // "2.5" becomes a float and "true" a bool.
                object parsed = type == typeof(GameObject) ? findPrefab(value) ?? throw new FormatException("unknown prefab '" + value + "'")
                    : type.IsEnum ? Enum.Parse(type, value, true)
                    : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                field.SetValue(component, parsed);
            }
        }

        // A game component by its class name, else an engine component.
        static Type FindComponentType(string name)
        {
            // The game assembly is searched by bare class name; the engine assembly is searched
            // with a "UnityEngine." prefix. Types that are not components are rejected.
            Type type = typeof(Piece).Assembly.GetType(name) ?? typeof(Collider).Assembly.GetType("UnityEngine." + name);
            if (type == null || !typeof(Component).IsAssignableFrom(type)) throw new FormatException("unknown component '" + name + "'");
            return type;
        }

        // One material per name, shared by every prefab that uses it, as with the game's assets.
        static Material GetMaterial(string name)
        {
            // Shader.Find runs only on the first request for each name; later requests return the
            // cached material.
            if (!s_materials.TryGetValue(name, out Material material))
            {
                material = new Material(Shader.Find("Custom/Piece")) { name = name };
                s_materials[name] = material;
            }
            return material;
        }

        /// <summary>
        /// Stacks `slabs` boxes, each Size.y / slabs tall, with one submesh per slab so that
        /// material i draws slab i. Size (2, 3, 2) with three materials gives slabs 1 tall, centred
        /// at y 0.5, 1.5 and 2.5. Each slab has 6 faces of 4 unshared vertices (24) and 12
        /// triangles, so every face has its own flat normal.
        /// </summary>
        static Mesh BuildBoxMesh(string name, Vector3 size, int slabs)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int[]>();
            // Half-extents along x and z, shared by every slab.
            Vector3 x = Vector3.right * (size.x * 0.5f), z = Vector3.forward * (size.z * 0.5f);
            float height = size.y / slabs;
            for (int s = 0; s < slabs; s++)
            {
                Vector3 y = Vector3.up * (height * 0.5f);
                Vector3 center = Vector3.up * (height * (s + 0.5f));
                var indices = new List<int>();
                // Each face is (center, u, v) with cross(u, v) pointing inwards, so the corners run
                // clockwise seen from outside, as the engine draws front faces.
                AddFace(center + y, x, z);
                AddFace(center - y, z, x);
                AddFace(center + x, z, y);
                AddFace(center - x, y, z);
                AddFace(center + z, y, x);
                AddFace(center - z, x, y);
                triangles.Add(indices.ToArray());

                void AddFace(Vector3 c, Vector3 u, Vector3 v)
                {
                    int first = vertices.Count;
                    // Points from the slab centre to the face centre; for the top face that is
                    // straight up.
                    Vector3 normal = (c - center).normalized;
                    vertices.Add(c - u - v);
                    vertices.Add(c - u + v);
                    vertices.Add(c + u + v);
                    vertices.Add(c + u - v);
                    for (int k = 0; k < 4; k++) normals.Add(normal);
                    uvs.Add(new Vector2(0f, 0f));
                    uvs.Add(new Vector2(0f, 1f));
                    uvs.Add(new Vector2(1f, 1f));
                    uvs.Add(new Vector2(1f, 0f));
                    // Two triangles, (0, 1, 2) and (0, 2, 3), split the quad along one diagonal,
                    // keeping the corners' winding.
                    indices.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
                }
            }
            var mesh = new Mesh { name = name };
            mesh.vertices = vertices.ToArray();
            mesh.normals = normals.ToArray();
            mesh.uv = uvs.ToArray();
            // Must be set before SetTriangles addresses submesh indices above zero.
            mesh.subMeshCount = slabs;
            // Per-submesh bounds are skipped here; RecalculateBounds then computes the bounds once
            // for the whole mesh.
            for (int s = 0; s < slabs; s++) mesh.SetTriangles(triangles[s], s, false);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
