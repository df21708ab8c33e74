/*
 * Drives a scripted session of the game from text commands. Start brings up a host, loads the
 * plug-in and the content, builds a flat test stage, spawns the local player's master and body,
 * and fits a camera rig to that body. Command then takes one line at a time and turns it into
 * input-bank pushes, movement, spawns, loadout changes or printed reports. Time only advances
 * through Step or a single Host.Step, so a command's effect shows up only after frames have run.
 * Restart tears the stage back down to the player alone and reuses the master and rig that Start
 * created.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// The host's part: loads the plug-in through the loader stand-in, runs the content providers,
    /// fires the load event, builds a stage, spawns the local player and steps frames on commands.
    /// </summary>
    public sealed class Game
    {
        /// <summary>
        /// These are set by Start. Restart relies on PlayerMaster and Rig, and Command relies on
        /// User and PlayerMaster, so Start must run before either of them or they hit null fields.
        /// </summary>
        public LocalUser User;
        public CharacterMaster PlayerMaster;
        public CameraRigController Rig;
        /// <summary>
        /// Unity's bool test also counts a destroyed master as missing. With no master, or with a
        /// master whose body is gone (after death, for example), this is null, and Command then
        /// answers movement and button commands with "no body".
        /// </summary>
        public CharacterBody Player => PlayerMaster ? PlayerMaster.GetBody() : null;
        public readonly TextWriter Out;

        public Game(TextWriter output) { Out = output; }

        /// <summary>The plug-in dll beside this program (copied there by the project reference).</summary>
        public static string PluginPath => Path.Combine(AppContext.BaseDirectory, "ShikamaruMod.dll");

        public void Start()
        {
            NetworkServer.StartHost();
            // Gravity here is stronger than Unity's default of -9.81 on y, so jump heights and
            // fall times in scripts depend on this value.
            Physics.gravity = new Vector3(0f, -30f, 0f);
            // The plug-in is loaded before LoadContent so that its content providers can be among
            // those run. The survivor lookup below depends on what they add.
            Chainloader.LoadPlugins(PluginPath);
            ContentManager.LoadContent();
            RoR2Application.FireOnLoad();
            UnityEngine.SceneManagement.SceneManager.LoadScene("stage");
            Run.Begin();
            Stage.Begin("stage");

            // The ground's centre is at y = -0.5 and it is 1 high, so its top face is at y = 0.
            // That is why bodies spawn at y = 0.1, just clear of it.
            Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(120f, 1f, 120f));
            // The wall spans x from -20 to 20, y from 0 to 10 and z from 29.5 to 30.5, so it
            // stands on the ground in front of the spawn point.
            Box("Wall", new Vector3(0f, 5f, 30f), new Vector3(40f, 10f, 1f));
            // The crate is a 3 m cube resting on the ground (y from 0 to 3) at x = -8, z = 8.
            Box("Crate", new Vector3(-8f, 1.5f, 8f), new Vector3(3f, 3f, 3f));
            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.intensity = 1.2f;
            sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            RenderSettings.sun = sun;

            User = LocalUserManager.AddLocalUser("Player");
            var survivor = SurvivorCatalog.GetSurvivorDef(SurvivorCatalog.FindSurvivorIndex("Shikamaru"));
            var mo = new GameObject("PlayerMaster");
            // The master object gets its NetworkIdentity before NetworkServer.Spawn, which needs
            // one to spawn an object.
            mo.AddComponent<NetworkIdentity>();
            PlayerMaster = mo.AddComponent<CharacterMaster>();
            mo.AddComponent<Inventory>();
            mo.AddComponent<PlayerCharacterMasterController>();
            PlayerMaster.bodyPrefab = survivor.bodyPrefab;
            PlayerMaster.loadout = User.userProfile.loadout;
            PlayerMaster.teamIndex = TeamIndex.Player;
            NetworkServer.Spawn(mo);
            User.currentNetworkUser.master = PlayerMaster;
            // The body preference is the catalog index of the survivor's body prefab, the same
            // prefab the master will spawn.
            User.currentNetworkUser.SetBodyPreference(BodyCatalog.FindBodyIndex(survivor.bodyPrefab));
            // The body is placed 0.1 above the ground's top face at y = 0.
            var body = PlayerMaster.SpawnBody(new Vector3(0f, 0.1f, 0f), Quaternion.identity);
            // The rig follows this body object. Restart points it at the new body because this one
            // is destroyed there.
            Rig = CameraRigController.Create(User, body.gameObject);
            // A full second of frames runs so the body has landed and its states are running
            // before the first command.
            Step(1f);
        }

        /// <summary>
        /// Only a collider on the world layer is added, with no renderer, so Tree lists nothing
        /// visual for these boxes.
        /// </summary>
        static GameObject Box(string name, Vector3 centre, Vector3 size)
        {
            var go = new GameObject(name);
            go.layer = LayerIndex.world.intVal;
            go.transform.position = centre;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        /// <summary>
        /// Clears the stage for a new round: removes every other master, body and added box, and
        /// spawns the player's body afresh at the origin.
        /// </summary>
        public CharacterBody Restart()
        {
            // Every master except the player's is destroyed, together with its body when it has
            // one.
            foreach (var m in Object.FindObjectsOfType<CharacterMaster>())
                if (m != PlayerMaster) { if (m.GetBody()) Object.Destroy(m.GetBody().gameObject); Object.Destroy(m.gameObject); }
            // The loop walks a copy of the list rather than the live list while bodies are
            // destroyed. The player's own body goes too, and the SpawnBody below replaces it.
            foreach (var b in CharacterBody.readOnlyInstancesList.ToArray()) Object.Destroy(b.gameObject);
            // Only objects named Box are removed, which is what the box command creates. Ground,
            // Wall and Crate keep their own names and stay.
            foreach (var go in Host.SceneObjects()) if (go && go.name == "Box") Object.Destroy(go);
            // Object.Destroy takes effect only at the end of a frame, so one step runs before the
            // new body is spawned.
            Host.Step();
            var body = PlayerMaster.SpawnBody(new Vector3(0f, 0.1f, 0f), Quaternion.identity);
            Rig.target = body.gameObject;
            Step(1f);
            return body;
        }

        public void Step(float seconds)
        {
            // With a 0.02 s fixed step, Step(1f) runs 50 frames, and Step(0.05f) rounds 2.5 to 2
            // because Mathf.RoundToInt rounds halves to even. Zero or very small times still run
            // one frame.
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / Time.fixedDeltaTime));
            for (int i = 0; i < frames; i++) Host.Step();
        }

        /// <summary>Spawns a monster (by master or body name, e.g. Lemurian, Titan, Shikamaru) on the monster team.</summary>
        public CharacterBody Spawn(string name, Vector3 at)
        {
            // The name is tried first exactly as given, then with "Master" appended: "Lemurian"
            // tries "Lemurian" and then "LemurianMaster".
            GameObject prefab = MasterCatalog.FindMasterPrefab(name) ?? MasterCatalog.FindMasterPrefab(name + "Master");
            // As a last resort, the first master by catalog index whose name contains the text
            // (case-sensitive) is taken, and the loop stops there.
            for (int i = 0; !prefab && i < MasterCatalog.masterCount; i++)
            {
                var p = MasterCatalog.GetMasterPrefab((MasterIndex)i);
                if (p.name.Contains(name)) prefab = p;
            }
            if (!prefab) { Out.WriteLine("  no master named " + name); return null; }
            // The team is set before SpawnBody, so the new body joins the monster team.
            var mo = Object.Instantiate(prefab);
            NetworkServer.Spawn(mo);
            var m = mo.GetComponent<CharacterMaster>();
            m.teamIndex = TeamIndex.Monster;
            return m.SpawnBody(at, Quaternion.identity);
        }

        InputBankTest Bank => Player ? Player.inputBank : null;

        // By reference: ButtonState is a struct, so a copy would take the push and drop it.
        static ref InputBankTest.ButtonState Button(InputBankTest b, int n)
        {
            // Any number other than 1 to 4, including 0, gives the jump button.
            switch (n) { case 1: return ref b.skill1; case 2: return ref b.skill2; case 3: return ref b.skill3; case 4: return ref b.skill4; default: return ref b.jump; }
        }

        /// <summary>
        /// The invariant culture means "1.5" parses and "1,5" does not. Command catches none of
        /// these failures, so a bad number, or a line with too few words, throws to the caller.
        /// </summary>
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>Runs one command line; false on quit.</summary>
        public bool Command(string line)
        {
            string[] a = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # are skipped without being echoed, and reading
            // carries on.
            if (a.Length == 0 || a[0].StartsWith("#")) return true;
            Out.WriteLine("> " + line);
            var bank = Bank;
            // Commands that drive the body print "no body" and do nothing when there is no live
            // body.
            if (bank == null && new[] { "aim", "move", "jump", "press", "hold", "release" }.Contains(a[0])) { Out.WriteLine("  no body"); return true; }
            switch (a[0])
            {
                case "quit": return false;
                // After a spawn, a short step runs so the new body exists and has started before
                // the next line.
                case "spawn": Spawn(a[1], new Vector3(F(a[2]), F(a[3]), F(a[4]))); Step(0.05f); break;
                case "box": Box("Box", new Vector3(F(a[1]), F(a[2]), F(a[3])), new Vector3(F(a[4]), F(a[5]), F(a[6]))); break;
                case "aim": bank.AimAt(new Vector3(F(a[1]), F(a[2]), F(a[3]))); break;
                case "move": bank.moveVector = Vector3.ClampMagnitude(new Vector3(F(a[1]), 0f, F(a[2])), 1f); break;
                // The jump button is down for exactly one frame, so justPressed is seen once. The
                // "press" command does the same for a skill, which gives a skill that needs
                // holding only one frame; "hold" and "release" span any number of frames.
                case "jump": bank.jump.PushState(true); Host.Step(); bank.jump.PushState(false); break;
                case "press": Button(bank, int.Parse(a[1])).PushState(true); Host.Step(); Button(bank, int.Parse(a[1])).PushState(false); break;
                case "hold": Button(bank, int.Parse(a[1])).PushState(true); break;
                case "release": Button(bank, int.Parse(a[1])).PushState(false); break;
                case "wait": Step(F(a[1])); break;
                case "status": Status(); break;
                case "tree": Tree(a.Length > 1 ? string.Join(" ", a.Skip(1)) : "HUD"); break;
                case "loadout":
                    // Slot throws FormatException for a name it does not know; only a variant that
                    // is out of range is caught here.
                    try { User.SetLoadoutSkillVariant(Slot(a[1]), uint.Parse(a[2])); }
                    catch (ArgumentOutOfRangeException) { Out.WriteLine("  no variant " + a[2] + " in " + a[1]); }
                    break;
                // This guarded case must stay above the plain "lang" case so that only "jp" and
                // "en" reach it.
                case "lang" when a[1] != "jp" && a[1] != "en": Out.WriteLine("  lang takes jp or en"); break;
                // Language is the voice slot, 4: "en" selects variant 1 and "jp" selects variant
                // 0.
                case "lang": User.SetLoadoutSkillVariant(4, a[1] == "en" ? 1u : 0u); break;
                case "skin": User.SetLoadoutSkin(uint.Parse(a[1])); break;
                case "lobby": PreGameController.Begin(); break;
                // The count defaults to 1. An unknown item name reaches GiveItem as null from
                // Item.
                case "give": PlayerMaster.inventory.GiveItem(Item(a[1]), a.Length > 2 ? int.Parse(a[2]) : 1); break;
                default: Out.WriteLine("  unknown command " + a[0]); break;
            }
            return true;
        }

        /// <summary>
        /// This is a linear scan comparing each item's name exactly, and it returns null when
        /// nothing matches.
        /// </summary>
        static ItemDef Item(string name)
        {
            for (int i = 0; i < ItemCatalog.itemCount; i++)
                if (ItemCatalog.GetItemDef((ItemIndex)i).name == name) return ItemCatalog.GetItemDef((ItemIndex)i);
            return null;
        }

        /// <summary>
        /// Named slots map to 0 to 4; anything else must be a number, so "2" and "utility" both
        /// select slot 2.
        /// </summary>
        static int Slot(string s) => s switch { "primary" => 0, "secondary" => 1, "utility" => 2, "special" => 3, "voice" => 4, _ => int.Parse(s) };

        public void Status()
        {
            foreach (var b in CharacterBody.readOnlyInstancesList)
            {
                var hc = b.healthComponent;
                var sb = new StringBuilder("  " + b.name + " team=" + (b.teamComponent ? b.teamComponent.teamIndex.ToString() : "-"));
                // Health uses at most one decimal: 87.46 prints as "87.5" and 110 prints as "110".
                sb.Append(" hp=" + (hc ? hc.combinedHealth.ToString("0.#", CultureInfo.InvariantCulture) : "-") + "/" + b.maxHealth.ToString("0.#", CultureInfo.InvariantCulture));
                sb.Append(" pos=" + b.transform.position.ToString("F1"));
                // Only buffs with a count above zero are shown, each as its name followed by x and
                // the count, such as "Namex2".
                sb.Append(" buffs=[" + string.Join(",", b.activeBuffs.Where(kv => kv.Value > 0).Select(kv => kv.Key.name + "x" + kv.Value)) + "]");
                // Each state machine on the body is printed as its customName followed by its
                // current state.
                foreach (var m in b.GetComponents<EntityStateMachine>()) sb.Append(" " + m.customName + "=" + m.state);
                Out.WriteLine(sb.ToString());
            }
        }

        public void Tree(string name)
        {
            // A live object comes before an inactive template of the same name.
            var go = Host.SceneObjects().Where(g => g && g.name == name).OrderBy(g => g.activeInHierarchy ? 0 : 1).FirstOrDefault();
            if (!go) { Out.WriteLine("  no object named " + name); return; }
            Print(go.transform, 1);
        }

        void Print(Transform t, int depth)
        {
            // Each level indents by two spaces, and the root is printed at depth 1. Objects
            // switched off themselves are marked inactive.
            var sb = new StringBuilder(new string(' ', depth * 2) + t.name + (t.gameObject.activeSelf ? "" : " (inactive)") + " at " + t.position.ToString("F2"));
            foreach (var c in t.GetComponents<Component>())
                if (c is Renderer || c is Light || c is Camera || c is Animation || c is UnityEngine.UI.Graphic) sb.Append(" | " + c);
            Out.WriteLine(sb.ToString());
            // The recursion walks every child, inactive ones included.
            for (int i = 0; i < t.childCount; i++) Print(t.GetChild(i), depth + 1);
        }
    }
}
