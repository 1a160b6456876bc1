// A console host that plays the plugin loader's and the game's part: it loads the plugin, builds a
// world from a world file in the game's stand-in classes, and runs frames on commands read from
// standard input. It holds no logic of the plugin's.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        const float FrameTime = 1f / 60f;
        // Parked objects lie near x, z = 1,900,000; nothing of a world is that far out.
        const float ParkedDistance = 1000000f;
        const long WorldUserId = 1;
        const int MaxLoadingFrames = 3600;

        static World s_world;
        static string s_savePath;
        // Kept past quit, when the game's singletons are gone, to report where the pieces are left.
        static ZDOMan s_zdoMan;
        static readonly List<ZDOID> s_pieceIds = new List<ZDOID>();
        static Player s_player;
        static Camera s_mainCamera;
        static Camera s_skyCamera;
        static List<string> s_lastLabels = new List<string>();
        static List<DrawRecord> s_lastDraws = new List<DrawRecord>();
        // Multiplayer role from the start arguments: a port to listen on (a server) or to connect to
        // (a guest); a networked run keeps running frames while it waits for commands.
        static int s_listenPort, s_connectPort;
        static bool s_dedicated, s_admin;
        static ConcurrentQueue<string> s_commands;
        static volatile bool s_inputEnded;
        static readonly Stopwatch s_clock = Stopwatch.StartNew();
        static double s_nextFrameAt;

        public static int Main(string[] args)
        {
            string worldPath = null;
            string configPath = null;
            for (int i = 0; i < args.Length; i++)
            {
                // Multiplayer roles (--listen PORT, --connect PORT, --dedicated, --admin) come here.
                switch (args[i])
                {
                    case "--world" when i + 1 < args.Length: worldPath = args[++i]; break;
                    case "--config" when i + 1 < args.Length: configPath = args[++i]; break;
                    case "--listen" when i + 1 < args.Length: s_listenPort = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                    case "--connect" when i + 1 < args.Length: s_connectPort = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                    case "--dedicated": s_dedicated = true; break;
                    case "--admin": s_admin = true; break;
                    default:
                        Console.Error.WriteLine("Unknown argument: " + args[i]);
                        return Usage();
                }
            }
            if (worldPath == null || configPath == null || (s_listenPort != 0 && s_connectPort != 0) || (s_dedicated && s_listenPort == 0)) return Usage();
            try
            {
                s_world = World.Load(worldPath);
            }
            catch (Exception e) when (e is IOException || e is FormatException)
            {
                Console.Error.WriteLine("[Error] " + e.Message);
                return 2;
            }

            Application.logMessageReceived += OnLog;
            // A dedicated server renders nothing.
            if (s_dedicated) SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
            if (s_listenPort != 0 || s_connectPort != 0) StartReadingCommands();
            Directory.CreateDirectory(configPath);
            Paths.ConfigPath = Path.GetFullPath(configPath);
            if (!LoadPlugins()) return 3;
            StartGame();

            string line;
            while ((line = ReadCommand()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line == "quit") break;
                try
                {
                    RunCommand(line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception e)
                {
                    Console.WriteLine("[Error] " + line + ": " + e.Message);
                }
            }
            Quit();
            return 0;
        }

        static int Usage()
        {
            Console.Error.WriteLine("Usage: Example --world FILE --config DIR [--listen PORT [--dedicated] | --connect PORT [--admin]]");
            return 1;
        }

        // As the loader does: every plugin class of the plugin assembly goes on one GameObject, and
        // its Awake runs as it is added.
        static bool LoadPlugins()
        {
            Assembly assembly = Assembly.Load("InstanceCombiner");
            var manager = new GameObject("BepInEx_Manager");
            int loaded = 0;
            foreach (Type type in assembly.GetTypes())
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null) continue;
                manager.AddComponent(type);
                Console.WriteLine("[Host] Loaded plugin " + metadata.Name + " " + metadata.Version + " (" + metadata.GUID + ")");
                loaded++;
            }
            if (loaded == 0) Console.WriteLine("[Error] No plugin class found in " + assembly.GetName().Name);
            return loaded > 0;
        }

        // The game's singletons, the world, the player and the cameras, in the order the game
        // brings them up.
        static void StartGame()
        {
            ZNet.IsSinglePlayer = s_listenPort == 0 && s_connectPort == 0;
            var main = new GameObject("_GameMain");
            ZNet znet = main.AddComponent<ZNet>();
            znet.m_isServer = s_connectPort == 0;
            znet.m_isDedicated = s_dedicated;
            znet.m_worldName = s_world.Name;
            znet.m_worldUID = s_world.Uid;
            znet.m_onSaveWorld = OnSaveWorld;
            main.AddComponent<ZNetScene>();
            main.AddComponent<ZoneSystem>();
            Game game = main.AddComponent<Game>();
            main.AddComponent<Pathfinding>();
            main.AddComponent<GraphicsSettingsManager>();
            var ui = new GameObject("_GameUI");
            ui.AddComponent<Hud>();
            ui.AddComponent<MessageHud>();

            // Terrain stands in as one large box whose top is y = 0.
            var ground = new GameObject("Ground");
            var groundBox = ground.AddComponent<BoxCollider>();
            groundBox.center = new Vector3(0f, -0.5f, 0f);
            groundBox.size = new Vector3(100000f, 1f, 100000f);

            foreach (PrefabSpec spec in s_world.Prefabs) ZNetScene.instance.AddPrefab(World.BuildPrefab(spec));
            ZNetScene.instance.AddPrefab(BuildPlayerPrefab());
            foreach (PrefabSpec spec in s_world.Prefabs) World.ApplySettings(ZNetScene.instance.GetPrefab(spec.Name), spec, ZNetScene.instance.GetPrefab);
            // Fixed ids from the file's order, so each run of a file gives the same ZDOs. The scene
            // instantiates them (CreateObject) once their zone is loaded. A world saved by an
            // earlier run is loaded from its save instead, as the game loads it.
            s_savePath = Path.Combine(Paths.ConfigPath, s_world.Name + ".db");
            bool saved = s_connectPort == 0 && File.Exists(s_savePath);
            if (saved)
                using (var reader = new BinaryReader(File.OpenRead(s_savePath))) ZDOMan.instance.LoadWorld(reader);
            for (int i = 0; i < s_world.Pieces.Count; i++)
            {
                PieceSpec piece = s_world.Pieces[i];
                var id = new ZDOID(WorldUserId, (uint)(i + 1));
                s_pieceIds.Add(id);
                // A guest gets the world's ZDOs from the server's ZDO data.
                if (saved || s_connectPort != 0) continue;
                ZDO zdo = ZDOMan.instance.CreateNewZDO(id, piece.Position, piece.Prefab.GetStableHashCode());
                zdo.SetRotation(Quaternion.Euler(0f, piece.RotationY, 0f));
                if (!float.IsNaN(piece.Health)) zdo.Set(ZDOVars.s_health, piece.Health);
            }
            Quaternion playerRotation = Quaternion.Euler(0f, s_world.PlayerRotationY, 0f);
            game.m_playerProfile.m_haveLogoutPoint = true;
            game.m_playerProfile.m_logoutPoint = s_world.PlayerPosition;
            if (s_connectPort == 0) znet.LoadWorld();
            Console.WriteLine("[Host] World " + s_world.Name + " (" + s_world.Uid + "): " + s_world.Prefabs.Count + " prefabs, " + s_world.Pieces.Count + " pieces" + (saved ? ", loaded from its save" : ""));
            if (s_dedicated)
            {
                // A dedicated server has no player and no cameras; its world streams in around
                // its guests.
                s_zdoMan = ZDOMan.instance;
                ZLink.Listen(s_listenPort);
                return;
            }

            ZDO playerZdo = ZDOMan.instance.CreateNewZDO(s_world.PlayerPosition, "Player".GetStableHashCode());
            playerZdo.Persistent = false;
            playerZdo.SetRotation(playerRotation);
            s_zdoMan = ZDOMan.instance;
            s_player = ZNetScene.instance.CreateObject(playerZdo).GetComponent<Player>();
            s_player.OnSpawned();
            Console.WriteLine("[Host] Player spawned at " + Format(s_player.transform.position));

            var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
            s_mainCamera = cameraObject.AddComponent<Camera>();
            // Precipitation masks are drawn into this camera, which looks down on the player.
            s_skyCamera = new GameObject("SkyAlphaCamera").AddComponent<Camera>();
            s_skyCamera.orthographic = true;
            s_skyCamera.orthographicSize = 64f;

            if (s_listenPort != 0) ZLink.Listen(s_listenPort);
            if (s_connectPort != 0) ZLink.Connect(s_connectPort, s_admin);
            // As behind the game's loading screen: frames run until the player's area is loaded
            // and instantiated (on a guest, once the server's ZDO data has come).
            int frames = 0;
            while (frames < MaxLoadingFrames && (!ZNetScene.instance.IsAreaReady(s_player.transform.position) || (s_connectPort != 0 && ZLink.s_zdoReceived == 0)))
            {
                RunFrame();
                frames++;
            }
            Console.WriteLine("[Host] Area " + (frames < MaxLoadingFrames ? "ready" : "still not ready") + " after " + frames + " frames");
        }

        static GameObject BuildPlayerPrefab()
        {
            var go = new GameObject("Player");
            go.SetActive(false);
            // The character layer, out of the pieces' support mask.
            go.layer = 9;
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>();
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 1f, 0f);
            go.AddComponent<Player>();
            // After Player, so a teleport's move reaches the ZDO in the same fixed step.
            go.AddComponent<ZSyncTransform>();
            return go;
        }

        static void RunCommand(string[] w)
        {
            switch (w[0])
            {
                case "key":
                    Input.PressKey(Enum.Parse<KeyCode>(w[1], true));
                    RunFrame();
                    break;
                case "frames":
                    int count = int.Parse(w[1], CultureInfo.InvariantCulture);
                    var draws = new List<DrawRecord>();
                    for (int i = 0; i < count; i++)
                    {
                        RunFrame();
                        draws.AddRange(s_lastDraws);
                    }
                    PrintDraws("[Draws] " + count + " frames", draws);
                    break;
                case "move":
                    Vector3 position = ParseVector(w);
                    s_player.transform.position = position;
                    // The owner's sync would write this at the next fixed step; the scene must not
                    // see the player outside its own zone before that.
                    s_player.GetComponent<ZNetView>().GetZDO().SetPosition(position);
                    Console.WriteLine("[Host] Player moved to " + Format(position));
                    break;
                case "teleport":
                    bool started = s_player.TeleportTo(ParseVector(w), s_player.transform.rotation, true);
                    Console.WriteLine("[Host] Teleport " + (started ? "started" : "refused"));
                    break;
                case "build":
                    Build(w);
                    break;
                case "destroy":
                    // The player removes piece N (its instance and ZDO), as the game does when a
                    // piece is broken or taken down.
                    ZDO target = s_zdoMan.GetZDO(s_pieceIds[int.Parse(w[1], CultureInfo.InvariantCulture) - 1]);
                    ZNetView targetView = ZNetScene.instance.FindInstance(target);
                    if (targetView != null) ZNetScene.instance.Destroy(targetView.gameObject);
                    else if (target != null) ZDOMan.instance.DestroyZDO(target);
                    Console.WriteLine("[Host] Destroyed piece " + w[1]);
                    break;
                case "save":
                    ZNet.instance.SaveWorld(false);
                    break;
                case "status":
                    PrintStatus();
                    break;
                default:
                    Console.WriteLine("[Error] Unknown command: " + string.Join(" ", w));
                    break;
            }
        }

        // The player places a piece: a new ZDO that the scene instantiates at once. It is listed
        // after the world file's pieces.
        static void Build(string[] w)
        {
            var piece = new PieceSpec { Prefab = w[1], Position = new Vector3(World.ParseFloat(w[2]), World.ParseFloat(w[3]), World.ParseFloat(w[4])) };
            if (w.Length > 5) piece.RotationY = World.ParseFloat(w[5]);
            ZDO zdo = ZDOMan.instance.CreateNewZDO(piece.Position, piece.Prefab.GetStableHashCode());
            zdo.SetRotation(Quaternion.Euler(0f, piece.RotationY, 0f));
            if (ZNetScene.instance.CreateObject(zdo) == null) throw new FormatException("unknown prefab '" + piece.Prefab + "'");
            s_world.Pieces.Add(piece);
            s_pieceIds.Add(zdo.m_uid);
            Console.WriteLine("[Host] Built " + piece.Prefab + " at " + Format(piece.Position) + " as piece " + s_pieceIds.Count);
        }

        static void RunFrame()
        {
            if (s_commands != null)
            {
                // A networked run keeps to real time, so both sides' clocks and timeouts agree.
                double wait = s_nextFrameAt - s_clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                s_nextFrameAt = Math.Max(s_nextFrameAt, s_clock.Elapsed.TotalSeconds) + FrameTime;
                ZLink.Pump();
            }
            FollowPlayer();
            EngineLoop.Frame(FrameTime);
            s_lastDraws = new List<DrawRecord>(Graphics.FrameDraws);
            foreach (string label in GUI.FrameLabels)
                if (!s_lastLabels.Contains(label)) Console.WriteLine("[Label] " + label);
            s_lastLabels = new List<string>(GUI.FrameLabels);
        }

        // A third-person view behind and above the player, and the sky camera straight above.
        static void FollowPlayer()
        {
            if (s_player == null) return;
            Transform player = s_player.transform;
            Vector3 eye = player.position + player.rotation * new Vector3(0f, 3f, -6f);
            s_mainCamera.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(player.position + Vector3.up * 1.5f - eye));
            s_skyCamera.transform.SetPositionAndRotation(player.position + Vector3.up * 100f, Quaternion.Euler(90f, 0f, 0f));
        }

        // Standard input is read on its own thread in a networked run, so frames go on between
        // commands.
        static void StartReadingCommands()
        {
            s_commands = new ConcurrentQueue<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) s_commands.Enqueue(line);
                s_inputEnded = true;
            }) { IsBackground = true }.Start();
        }

        static string ReadCommand()
        {
            if (s_commands == null) return Console.ReadLine();
            string line;
            while (!s_commands.TryDequeue(out line))
            {
                if (s_inputEnded && s_commands.IsEmpty) return null;
                RunFrame();
            }
            return line;
        }

        static void Quit()
        {
            // As the game ends: OnApplicationQuit on every behaviour, then OnDestroy.
            EngineLoop.Quit();
            // As the game saves its world on shutdown, after the plugins have let go of it.
            WriteSave();
            Console.WriteLine("[Host] Quit: " + CountPieces());
        }

        static void OnSaveWorld(bool sync)
        {
            WriteSave();
            Console.WriteLine("[Host] World saved: " + CountPieces());
        }

        static void WriteSave()
        {
            // Only the world's own host keeps a save; a guest's world is the server's.
            if (s_connectPort != 0) return;
            using (var writer = new BinaryWriter(File.Create(s_savePath))) s_zdoMan.SaveWorld(writer);
        }

        static string CountPieces()
        {
            int home = 0, parked = 0;
            foreach (ZDOID id in s_pieceIds)
            {
                ZDO zdo = s_zdoMan.GetZDO(id);
                if (zdo == null) continue;
                if (IsParked(zdo.GetPosition())) parked++;
                else home++;
            }
            return home + " pieces home, " + parked + " parked";
        }

        static void PrintStatus()
        {
            Console.WriteLine("[Status] Frame " + Time.frameCount + ", player " + (s_player != null ? "at " + Format(s_player.transform.position) +
                ", body " + (s_player.GetComponent<Rigidbody>().isKinematic ? "held" : "free") : "none"));
            if (s_commands != null)
                Console.WriteLine("[Status] Link: " + ZNet.instance.GetConnectedPeers().Count + " peers; ZDO data sent " + ZLink.s_zdoSent + " (largest " + ZLink.s_largestZdoSent +
                    " bytes), received " + ZLink.s_zdoReceived + " (largest " + ZLink.s_largestZdoReceived + " bytes)");
            for (int i = 0; i < s_pieceIds.Count; i++)
            {
                string prefix = "[Status] Piece " + (i + 1) + " " + s_world.Pieces[i].Prefab + ": ";
                ZDO zdo = s_zdoMan.GetZDO(s_pieceIds[i]);
                if (zdo == null)
                {
                    Console.WriteLine(prefix + "destroyed");
                    continue;
                }
                ZNetView view = ZNetScene.instance.FindInstance(zdo);
                string renderers = "no instance";
                if (view != null)
                {
                    MeshRenderer[] all = view.GetComponentsInChildren<MeshRenderer>(true);
                    bool on = view.gameObject.activeInHierarchy && all.All(r => r.enabled);
                    renderers = "renderers " + (on ? "on" : "off") + DescribeGuarded(view);
                }
                Console.WriteLine(prefix + Format(zdo.GetPosition()) + " " + (IsParked(zdo.GetPosition()) ? "parked" : "home") + ", " + renderers);
            }
            Character[] creatures = UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Where(c => !(c is Player)).ToArray();
            Console.WriteLine("[Status] Creatures: " + creatures.Length + ", held " + creatures.Count(c => c.GetComponent<Rigidbody>().isKinematic));
            if (s_player != null)
            {
                Console.WriteLine("[Status] Navigation links at player: " + Pathfinding.instance.m_playerEdgeLinks.Count);
                Console.WriteLine("[Status] Comfort at player: " + SE_Rested.GetNearbyComfortPieces(s_player.transform.position).Count + " pieces");
            }
            CanvasGroup curtain = Hud.instance.m_loadingScreen;
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[Status] Loading screen: {0}, alpha {1:0.##}", curtain.gameObject.activeSelf ? "on" : "off", curtain.alpha));
            var roots = Resources.FindObjectsOfTypeAll<GameObject>()
                .Where(go => go.transform.parent == null && go.name.StartsWith("PUP_", StringComparison.Ordinal)).ToList();
            if (roots.Count == 0) Console.WriteLine("[Status] Plugin objects: none");
            foreach (GameObject root in roots)
                Console.WriteLine("[Status] Plugin object " + root.name + ": " + (root.activeInHierarchy ? "active" : "inactive") + ", " +
                    root.GetComponentsInChildren<Transform>(true).Length + " objects, " +
                    root.GetComponentsInChildren<MeshRenderer>(true).Count(r => r.enabled) + " renderers on, " +
                    root.GetComponentsInChildren<Collider>(true).Count(c => c.enabled) + " colliders on");
            PrintDraws("[Status] Last frame", s_lastDraws);
        }

        // What the guards change on an instance: its body held (kinematic) or free, support, roof,
        // plant and vine attachment.
        static string DescribeGuarded(ZNetView view)
        {
            string text = "";
            Rigidbody body = view.GetComponent<Rigidbody>();
            if (body != null) text += ", body " + (body.isKinematic ? "held" : "free");
            WearNTear wear = view.GetComponent<WearNTear>();
            if (wear != null)
                text += string.Format(CultureInfo.InvariantCulture, ", support {0:0.#}, health {1:0.#}, roof {2}",
                    view.GetZDO().GetFloat(ZDOVars.s_support, -1f), view.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health), wear.m_haveRoof ? "yes" : "no");
            Plant plant = view.GetComponent<Plant>();
            if (plant != null) text += ", attached " + (plant.m_attached ? "yes" : "no");
            Vine vine = view.GetComponent<Vine>();
            if (vine != null) text += ", vine " + (vine.m_supported ? "supported" : "unsupported");
            return text;
        }

        // Per kind, camera and layer: calls, instances and materials.
        static void PrintDraws(string title, List<DrawRecord> draws)
        {
            if (draws.Count == 0)
            {
                Console.WriteLine(title + ": no draws");
                return;
            }
            Console.WriteLine(title + ": " + draws.Count + " draw calls");
            foreach (var group in draws.GroupBy(d => (d.kind, camera: d.camera != null ? d.camera.name : "all cameras", d.layer)))
            {
                string materials = string.Join(", ", group.Select(d => d.material.name.Length > 0 ? d.material.name : "(unnamed)").Distinct().OrderBy(n => n, StringComparer.Ordinal));
                Console.WriteLine("  " + group.Key.kind + " (" + group.Key.camera + ", layer " + group.Key.layer + "): " +
                    group.Count() + " calls, " + group.Sum(d => d.instanceCount) + " instances; materials " + materials);
            }
        }

        static void OnLog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                Console.WriteLine("[Error] " + condition);
        }

        static bool IsParked(Vector3 p) => Math.Abs(p.x) > ParkedDistance || Math.Abs(p.z) > ParkedDistance;

        static Vector3 ParseVector(string[] w) => new Vector3(World.ParseFloat(w[1]), World.ParseFloat(w[2]), World.ParseFloat(w[3]));

        static string Format(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", v.x, v.y, v.z);
    }
}
