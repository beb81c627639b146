/*
 * Patches a random status draw so that, when an AddStatusEffectRandom effect is not already forced
 * to one entry, it picks only among the statuses the affected character lacks, and then restores
 * ForceID. Plugin.Awake stores the logger in a static field, applies the Harmony patches in
 * JinxPatches, and starts TestHarness only when the --jinx-test command-line argument is present.
 * The prefix hands the original ForceID to the finalizer through Harmony's __state, so the
 * override lasts for one call of TryTriggerConditions. TestHarness waits for a local character,
 * runs the real effect of the item named Jinx many times with different sets of hexes on that
 * character, and logs counts and a pass or a failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JinxIt
{
    // Before the random hex is drawn, this picks one among the hexes the target does not
    // carry yet, and afterwards puts ForceID back.

    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "altalix.jinxit";
        public const string NAME = "JinxIt";
        public const string VERSION = "1.0.0";

        /// <summary>
        /// Assigned in Awake before the harness can start, and TestHarness writes all its output
        /// through it.
        /// </summary>
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            new Harmony(GUID).PatchAll(typeof(JinxPatches));
            // Runs after patching, so the harness's draws already go through the patched method.
            TestHarness.StartIfRequested(gameObject);
        }
    }

    [HarmonyPatch]
    internal static class JinxPatches
    {
        /// <summary>
        /// Harmony fills ___m_affectedCharacter from the instance's private field of that name, and
        /// __state carries the original ForceID over to AfterDraw.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(AddStatusEffectRandom), "TryTriggerConditions")]
        private static void BeforeDraw(AddStatusEffectRandom __instance, Character ___m_affectedCharacter, out int __state)
        {
            __state = __instance.ForceID;
            // A negative ForceID leaves the draw to chance and is the only case overridden; a
            // non-negative ForceID is kept as it is.
            if (__state < 0)
            {
                // With no affected character, null reaches PickMissing, which returns -1 and so
                // keeps the draw unforced.
                __instance.ForceID = PickMissing(__instance.Statuses, ___m_affectedCharacter?.StatusEffectMngr);
            }
        }

        // Finish no differently from how this effect found ForceID.
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(AddStatusEffectRandom), "TryTriggerConditions")]
        private static void AfterDraw(AddStatusEffectRandom __instance, int __state)
        {
            // A Harmony finalizer also runs when the original method throws, so the override does
            // not outlast this call.
            __instance.ForceID = __state;
        }

        // -1 leaves the draw alone, when the target lacks no hex or lacks all of them.
        internal static int PickMissing(StatusEffect[] statuses, StatusEffectManager target)
        {
            if (statuses == null || target == null)
            {
                return -1;
            }

            // Indexes are collected rather than statuses because ForceID selects by position in
            // Statuses, and null entries are skipped.
            var missing = new List<int>(statuses.Length);
            for (int i = 0; i < statuses.Length; i++)
            {
                if (statuses[i] != null && target.GetStatusEffectOfName(statuses[i].IdentifierName) == null)
                {
                    missing.Add(i);
                }
            }

            // Random.Range with ints excludes its upper bound, so each missing index is equally
            // likely; with three hexes and the target carrying only index 1, missing is {0, 2},
            // Range(0, 2) gives 0 or 1, and ForceID becomes 0 or 2.
            return missing.Count == 0 || missing.Count == statuses.Length
                ? -1
                : missing[UnityEngine.Random.Range(0, missing.Count)];
        }
    }

    // --jinx-test: once a local character is loaded, tries the real draw of the item named Jinx
    // with none up to all of its hexes on that character.

    public class TestHarness : MonoBehaviour
    {
        /// <summary>
        /// Number of TryTriggerConditions calls per layout; a hex that should come up but is drawn
        /// zero times in these fails the run.
        /// </summary>
        const int Draws = 400;
        /// <summary>
        /// The overload with no parameters of the method the patches hook, so each test draw passes
        /// through BeforeDraw and AfterDraw.
        /// </summary>
        static readonly MethodInfo s_tryTrigger = AccessTools.Method(typeof(AddStatusEffectRandom), "TryTriggerConditions", Type.EmptyTypes);
        /// <summary>
        /// Ref accessor to the target field declared on the Effect base class, used to point the
        /// tested effect at the local character.
        /// </summary>
        static readonly AccessTools.FieldRef<Effect, Character> s_affected = AccessTools.FieldRefAccess<Effect, Character>("m_affectedCharacter");
        /// <summary>
        /// Read after each draw, its value serves as the index of the status that came up.
        /// </summary>
        static readonly AccessTools.FieldRef<AddStatusEffectRandom, int> s_id = AccessTools.FieldRefAccess<AddStatusEffectRandom, int>("m_id");

        public static void StartIfRequested(GameObject host)
        {
            if (Environment.GetCommandLineArgs().Contains("--jinx-test"))
            {
                host.AddComponent<TestHarness>();
            }
        }

        private void Start()
        {
            StartCoroutine(Run());
        }

        static void Log(string message)
        {
            Plugin.Log.LogMessage("jinx-test: " + message);
        }

        static void Fail(string reason)
        {
            Plugin.Log.LogError("jinx-test: FAILED " + reason);
        }

        static IEnumerator WaitRealtime(float seconds)
        {
            // Uses unscaled real time, so a paused or slowed game clock does not stretch the wait.
            float end = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < end)
            {
                yield return null;
            }
        }

        static void SaveIcon(Sprite sprite)
        {
            if (sprite == null)
            {
                Log("Jinx has no icon");
                return;
            }

            Texture2D texture = sprite.texture;
            // The sprite's texture is copied on the GPU into a temporary render target, which
            // ReadPixels can read even if the texture itself is not readable.
            RenderTexture target = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(texture, target);
            // ReadPixels reads from the active render texture, so the previous one is saved here
            // and put back once the pixels are copied.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = target;
            // Only the sprite's own rectangle is copied, so a texture shared with other sprites
            // yields just this icon.
            Rect rect = sprite.textureRect;
            Texture2D readable = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.ARGB32, false);
            readable.ReadPixels(rect, 0, 0);
            readable.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);

            // The PNG goes into a JinxItTest folder under the BepInEx root; CreateDirectory does
            // nothing if the folder exists, and each run overwrites the file.
            string folder = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "JinxItTest");
            System.IO.Directory.CreateDirectory(folder);
            string path = System.IO.Path.Combine(folder, "jinx_icon.png");
            System.IO.File.WriteAllBytes(path, readable.EncodeToPNG());
            Log($"icon {sprite.name} ({texture.width}x{texture.height}, rect {rect}) saved to {path}");
        }

        static string PathOf(Transform t)
        {
            // Recurses to the root first, giving names joined from the top down, such as
            // Root/Child/Leaf.
            return t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
        }

        IEnumerator Run()
        {
            Character character = null;
            // Allows up to 900 seconds of real time for loading and a local character.
            float deadline = Time.realtimeSinceStartup + 900f;
            while (character == null)
            {
                if (Time.realtimeSinceStartup > deadline)
                {
                    Fail("no local character after 900 s");
                    yield break;
                }
                yield return null;
                // The lookup is tried only once overall loading is done; a null reference thrown
                // while managers are still being set up just means trying again next frame.
                if (NetworkLevelLoader.Instance != null && NetworkLevelLoader.Instance.IsOverallLoadingDone)
                {
                    try
                    {
                        character = CharacterManager.Instance?.GetFirstLocalCharacter();
                    }
                    catch (NullReferenceException)
                    {
                    }
                }
            }

            yield return WaitRealtime(3f);
            Log("local character " + character.Name);

            // Jinx, the real item, looked up by name among the item prefabs.
            Item jinx = ((Dictionary<string, Item>)AccessTools.Field(typeof(ResourcesPrefabManager), "ITEM_PREFABS").GetValue(null))
                .Values.FirstOrDefault(i => i != null && i.Name == "Jinx");
            if (jinx == null)
            {
                Fail("no item named Jinx");
                yield break;
            }
            Log($"Jinx = item {jinx.ItemID} ({jinx.GetType().Name})");
            SaveIcon(jinx.ItemIcon);

            var randomEffects = new List<AddStatusEffectRandom>();
            // Inactive children are included, and the random effects are searched on each
            // shooter's BaseProjectile rather than on the item itself.
            foreach (ShootProjectile shoot in jinx.GetComponentsInChildren<ShootProjectile>(true))
            {
                if (shoot.BaseProjectile != null)
                {
                    randomEffects.AddRange(shoot.BaseProjectile.GetComponentsInChildren<AddStatusEffectRandom>(true));
                }
            }
            // Lists every loaded AddStatusEffectRandom with its path, ForceID, chance and statuses
            // for the log only; the test itself uses randomEffects.
            foreach (AddStatusEffectRandom found in Resources.FindObjectsOfTypeAll<AddStatusEffectRandom>())
            {
                Log($"in memory: {PathOf(found.transform)} (scene '{found.gameObject.scene.name}'), "
                    + $"ForceID {found.ForceID}, chances {found.BaseChancesToContract}, "
                    + $"statuses {string.Join(", ", found.Statuses.Select(s => s == null ? "null" : s.IdentifierName + " [" + s.EffectFamily?.Name + "]"))}");
            }
            if (randomEffects.Count == 0)
            {
                Fail("no AddStatusEffectRandom on Jinx's projectile");
                yield break;
            }
            // Only the first effect found is exercised.
            AddStatusEffectRandom effect = randomEffects[0];
            StatusEffect[] hexes = effect.Statuses;
            StatusEffectManager statuses = character.StatusEffectMngr;

            string problem = null;
            // The loop stops at the first problem, skipping all later layouts.
            for (int on = 0; on <= hexes.Length && problem == null; on++)
            {
                // Between none and all, the hexes put on the target are taken both from the
                // start and from the end of the list.
                foreach (bool highest in on == 0 || on == hexes.Length ? new[] { false } : new[] { false, true })
                {
                    // With three hexes and on = 1, the low layout holds index 0 and the high
                    // layout index 2; on = 2 gives {0, 1} and {1, 2}.
                    var present = new HashSet<int>(Enumerable.Range(highest ? hexes.Length - on : 0, on));
                    foreach (StatusEffect hex in hexes)
                    {
                        // Every hex is removed first, so nothing from the previous layout stays on
                        // the target.
                        statuses.RemoveStatusWithIdentifierName(hex.IdentifierName);
                    }
                    foreach (int i in present)
                    {
                        statuses.AddStatusEffect(hexes[i], null);
                    }
                    yield return null;

                    var landed = new int[hexes.Length];
                    // Each draw then reads this character's statuses in PickMissing.
                    s_affected.Invoke(effect) = character;
                    for (int draw = 0; draw < Draws; draw++)
                    {
                        s_tryTrigger.Invoke(effect, null);
                        landed[s_id.Invoke(effect)]++;
                    }

                    string onTarget = string.Join(",", hexes.Where(h => statuses.GetStatusEffectOfName(h.IdentifierName) != null).Select(h => h.IdentifierName));
                    Log($"{on} on target [{onTarget}]: " + string.Join(", ", hexes.Select((h, i) => $"{h.IdentifierName} {landed[i]}"))
                        + $", ForceID back to {effect.ForceID}");

                    // With none or all on the target every hex may come up; otherwise only
                    // those the target lacks.
                    bool everyHexMayLand = on == 0 || on == hexes.Length;
                    for (int i = 0; i < hexes.Length && problem == null; i++)
                    {
                        // With two hexes missing and drawn uniformly, 400 draws leaving one at
                        // zero is practically impossible, so a zero count means that hex was
                        // excluded.
                        bool expected = everyHexMayLand || !present.Contains(i);
                        if (expected && landed[i] == 0)
                        {
                            problem = $"{hexes[i].IdentifierName} never drawn with {on} hexes on the target";
                        }
                        else if (!expected && landed[i] > 0)
                        {
                            problem = $"{hexes[i].IdentifierName} drawn {landed[i]} times while already on the target";
                        }
                    }
                    if (problem == null && present.Count(i => statuses.GetStatusEffectOfName(hexes[i].IdentifierName) == null) > 0)
                    {
                        // Something kept a hex out, so the run proved nothing.
                        problem = $"could not put {on} hexes on the target";
                    }
                    // Passes only if the effect started with ForceID -1 and AfterDraw put that
                    // value back after every draw.
                    if (problem == null && effect.ForceID != -1)
                    {
                        problem = $"ForceID left at {effect.ForceID}";
                    }
                    if (problem != null)
                    {
                        // Leaves the layout loop, and the outer loop's problem == null condition
                        // then ends the run too.
                        break;
                    }
                }
            }

            // Take the hexes off the player again.
            foreach (StatusEffect hex in hexes)
            {
                statuses.RemoveStatusWithIdentifierName(hex.IdentifierName);
            }

            // The hexes are already removed at this point, on failure as well as on success.
            if (problem != null)
            {
                Fail(problem);
                yield break;
            }
            Log("done");
        }
    }
}
