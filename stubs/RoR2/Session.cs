// Stand-in for the game's session (RoR2): the application load, a run with players, masters, bodies and
// inventories, stages, artifacts and chat. Session is the stand-in-only part the host (the example and
// the tests) drives; the rest are the game's members the plugin calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class RoR2Application
    {
        public static Action onLoad;
    }

    public class Run : MonoBehaviour
    {
        public static Run instance;
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;
        public int stageCount;

        internal static void RaiseStart(Run run) { if (onRunStartGlobal != null) onRunStartGlobal(run); }
        internal static void RaiseDestroy(Run run) { if (onRunDestroyGlobal != null) onRunDestroyGlobal(run); }
    }

    public class Stage : MonoBehaviour
    {
        public static event Action<Stage> onStageStartGlobal;

        internal static void RaiseStart(Stage stage) { if (onStageStartGlobal != null) onStageStartGlobal(stage); }
    }

    public class SceneExitController : MonoBehaviour
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Begin()
        {
            // This moves to the next stage at once, within this call; the game's exit controller
            // first plays its exit sequence and changes scene later.
            Session.NextStage();
        }
    }

    public class ArtifactDef
    {
    }

    public static class RoR2Content
    {
        public static class Artifacts
        {
            public static readonly ArtifactDef Command = new ArtifactDef();
        }
    }

    public class RunArtifactManager
    {
        public static RunArtifactManager instance;
        internal readonly HashSet<ArtifactDef> enabled = new HashSet<ArtifactDef>();

        public bool IsArtifactEnabled(ArtifactDef artifact)
        {
            return enabled.Contains(artifact);
        }
    }

    public struct NetworkUserId
    {
        public ulong value;
        public string strValue;
        public byte subId;
    }

    public class NetworkUser : MonoBehaviour
    {
        internal static readonly List<NetworkUser> instances = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instances.AsReadOnly();
        public NetworkUserId id;
        public CharacterMaster master;
        public NetworkConnection connectionToClient;
        /// <summary>Stand-in only: this player's own client, connected to the host's server.</summary>
        public NetworkClient client;

        internal static NetworkUser Create(string name, NetworkClient client)
        {
            NetworkUser user = new GameObject("NetworkUser " + name).AddComponent<NetworkUser>();
            user.id.value = (ulong)(76561190000000000L + instances.Count);
            user.id.strValue = name;
            user.client = client;
            user.connectionToClient = client.Connect();
            instances.Add(user);
            return user;
        }
    }

    public class LocalUser
    {
        public CharacterMaster cachedMaster
        {
            get { return Session.local != null ? Session.local.master : null; }
        }
    }

    public static class LocalUserManager
    {
        private static readonly LocalUser first = new LocalUser();

        public static LocalUser GetFirstLocalUser()
        {
            return Session.local != null ? first : null;
        }
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> items = new Dictionary<ItemIndex, int>();

        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;

        public void GiveItemPermanent(ItemIndex index, int count)
        {
            items[index] = GetItemCount(index) + count;
        }

        public int GetItemCount(ItemIndex index)
        {
            int count;
            return items.TryGetValue(index, out count) ? count : 0;
        }

        public void SetEquipmentIndex(EquipmentIndex index)
        {
            currentEquipmentIndex = index;
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public Inventory inventory;
        internal CharacterBody body;
        internal BodyIndex bodyIndex = BodyIndex.None;

        public CharacterBody GetBody()
        {
            return body;
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public Vector3 aimDirection = Vector3.forward;
    }

    public class CharacterBody : MonoBehaviour
    {
        public static event Action<CharacterBody> onBodyStartGlobal;
        public CharacterMaster master;
        public BodyIndex bodyIndex = BodyIndex.None;
        public InputBankTest inputBank;

        public Vector3 corePosition
        {
            // This stub fixes the point one unit above the body's transform; the game reads it
            // from the body's core transform.
            get { return transform.position + Vector3.up; }
        }

        public string GetDisplayName()
        {
            string name = BodyCatalog.GetBodyName(bodyIndex);
            // The name is derived from the body name, so "HuntressBody" gives "Huntress", and an
            // index outside the three names gives "Survivor". The game translates the body's name
            // token instead.
            return name == null ? "Survivor" : name.Replace("Body", "");
        }

        private void Start()
        {
            if (onBodyStartGlobal != null)
            {
                onBodyStartGlobal(this);
            }
        }
    }

    public static class Chat
    {
        /// <summary>Stand-in only: every line sent, in order.</summary>
        public static readonly List<string> log = new List<string>();

        public class SimpleChatMessage
        {
            public string baseToken;
        }

        public static void SendBroadcastChat(SimpleChatMessage message)
        {
            // The raw token is stored and printed without translation, whereas the game sends the
            // message to every client and shows its token translated through Language.
            log.Add(message.baseToken);
            Console.WriteLine("[Chat] " + message.baseToken);
        }
    }

    /// <summary>Stand-in only: the host's part of the game, driven by the example and the tests.</summary>
    public static class Session
    {
        public static NetworkUser local;
        private static readonly List<GameObject> runObjects = new List<GameObject>();
        private static readonly List<GameObject> stageObjects = new List<GameObject>();
        private static bool command;

        /// <summary>The game has loaded its content.</summary>
        public static void Boot()
        {
            Content.Load();
            if (RoR2Application.onLoad != null)
            {
                RoR2Application.onLoad();
            }
        }

        /// <summary>A run starts (any running one ends first) with the players so far (the local host alone at first).</summary>
        public static void StartRun()
        {
            EndRun();
            if (local == null)
            {
                NetworkServer.active = true;
                NetworkManager.singleton = new NetworkManager();
                NetworkManager.singleton.client = new NetworkClient();
                local = NetworkUser.Create("Host", NetworkManager.singleton.client);
            }
            RunArtifactManager.instance = new RunArtifactManager();
            if (command)
            {
                RunArtifactManager.instance.enabled.Add(RoR2Content.Artifacts.Command);
            }
            GameObject runObject = new GameObject("Run");
            runObjects.Add(runObject);
            Run.instance = runObject.AddComponent<Run>();
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                AddMaster(user);
            }
            Run.RaiseStart(Run.instance);
            StartStage();
        }

        public static void EndRun()
        {
            if (Run.instance == null)
            {
                return;
            }
            Run.RaiseDestroy(Run.instance);
            ClearStage();
            foreach (GameObject go in runObjects)
            {
                UnityEngine.Object.DestroyImmediate(go);
            }
            runObjects.Clear();
            Run.instance = null;
            RunArtifactManager.instance = null;
        }

        /// <summary>A second player joins the running game with a master and a body.</summary>
        public static NetworkUser Join(string name)
        {
            NetworkUser user = NetworkUser.Create(name, new NetworkClient());
            if (Run.instance != null)
            {
                AddMaster(user);
                SpawnBody(user.master);
            }
            return user;
        }

        /// <summary>A remote player leaves: its master, body and connection go with it.</summary>
        public static void Leave(NetworkUser user)
        {
            NetworkUser.instances.Remove(user);
            user.client.Disconnect();
            if (user.master != null)
            {
                UnityEngine.Object.DestroyImmediate(user.master.GetBody() != null ? user.master.GetBody().gameObject : null);
                UnityEngine.Object.DestroyImmediate(user.master.gameObject);
            }
            UnityEngine.Object.DestroyImmediate(user.gameObject);
        }

        /// <summary>The local player's body spawns (again) as the named survivor; false for an unknown name.</summary>
        public static bool SpawnBody(string bodyName)
        {
            BodyIndex index = BodyCatalog.FindBodyIndex(bodyName);
            if (index == BodyIndex.None || local == null || local.master == null)
            {
                return false;
            }
            local.master.bodyIndex = index;
            SpawnBody(local.master);
            return true;
        }

        public static void SetCommand(bool on)
        {
            command = on;
            if (RunArtifactManager.instance != null)
            {
                if (on)
                {
                    RunArtifactManager.instance.enabled.Add(RoR2Content.Artifacts.Command);
                }
                else
                {
                    RunArtifactManager.instance.enabled.Remove(RoR2Content.Artifacts.Command);
                }
            }
        }

        /// <summary>Droplets of the pickup fall in front of the local player; false for an unknown name.</summary>
        public static bool Drop(string internalName, int count)
        {
            PickupIndex index = PickupCatalog.FindPickupIndex(internalName);
            if (index == PickupIndex.none)
            {
                return false;
            }
            Drop(new UniquePickup(index), count);
            return true;
        }

        public static void Drop(UniquePickup pickup, int count)
        {
            Vector3 position = local.master.body != null ? local.master.body.transform.position + Vector3.forward * 3f : Vector3.zero;
            for (int i = 0; i < count; i++)
            {
                PickupDropletController.CreatePickupDroplet(pickup, position, Vector3.up * 20f);
            }
        }

        /// <summary>The local player uses the stage exit.</summary>
        public static void Teleport()
        {
            SceneExitController exit = UnityEngine.Object.FindObjectsOfType<SceneExitController>().FirstOrDefault();
            if (exit != null)
            {
                exit.Begin();
            }
        }

        internal static void NextStage()
        {
            ClearStage();
            Run.instance.stageCount++;
            StartStage();
        }

        private static void StartStage()
        {
            GameObject stage = new GameObject("Stage " + (Run.instance.stageCount + 1));
            stageObjects.Add(stage);
            stage.AddComponent<SceneExitController>();
            Console.WriteLine("Stage " + (Run.instance.stageCount + 1) + " begins");
            Stage.RaiseStart(stage.AddComponent<Stage>());
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                if (user.master != null)
                {
                    SpawnBody(user.master);
                }
            }
        }

        private static void ClearStage()
        {
            foreach (GameObject go in stageObjects)
            {
                UnityEngine.Object.DestroyImmediate(go);
            }
            stageObjects.Clear();
            foreach (MonoBehaviour thing in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (thing is PickupDropletController || thing is GenericPickupController || thing is PickupPickerController)
                {
                    UnityEngine.Object.DestroyImmediate(thing.gameObject);
                }
            }
        }

        private static void AddMaster(NetworkUser user)
        {
            GameObject go = new GameObject("Master " + user.id.strValue);
            runObjects.Add(go);
            CharacterMaster master = go.AddComponent<CharacterMaster>();
            master.inventory = go.AddComponent<Inventory>();
            if (!(user.master is null))
            {
                master.bodyIndex = user.master.bodyIndex;
            }
            user.master = master;
        }

        private static void SpawnBody(CharacterMaster master)
        {
            if (master.body != null)
            {
                UnityEngine.Object.DestroyImmediate(master.body.gameObject);
            }
            GameObject go = new GameObject("Body " + master.name);
            stageObjects.Add(go);
            CharacterBody body = go.AddComponent<CharacterBody>();
            body.master = master;
            body.bodyIndex = master.bodyIndex;
            body.inputBank = go.AddComponent<InputBankTest>();
            master.body = body;
        }
    }
}
