// The host's part, as the game and BepInEx play it: loads JinxIt the way the loader does, holds the
// game's data the plug-in reads, and runs the engine's frames until no coroutine is left.
// Hex names may follow on the command line; --jinx-test starts the plug-in's own check.
using System.Linq;
using JinxIt;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<Plugin>();

string[] names = args.Where(arg => !arg.StartsWith("--")).ToArray();
if (names.Length == 0)
{
    names = new[] { "Hex One", "Hex Two", "Hex Three", "Hex Four", "Hex Five" };
}
var family = new StatusEffectFamily { Name = "Hex" };

// The item Jinx, whose icon is a blank placeholder cut from a larger blank texture, and whose
// launcher shoots a projectile that carries the random-hex effect in a child.
var jinxObject = new GameObject("Jinx");
Item jinx = jinxObject.AddComponent<Item>();
jinx.Name = "Jinx";
jinx.ItemID = 1;
jinx.ItemIcon = new Sprite { name = "jinx_icon", texture = new Texture2D(64, 64, TextureFormat.ARGB32, false), textureRect = new Rect(16, 8, 32, 40) };
ResourcesPrefabManager.ITEM_PREFABS[jinx.ItemID.ToString()] = jinx;

var launcher = new GameObject("Launcher");
launcher.transform.parent = jinxObject.transform;
var projectile = new GameObject("Projectile");
var hit = new GameObject("Hit");
hit.transform.parent = projectile.transform;
hit.AddComponent<AddStatusEffectRandom>().Statuses = names.Select(name => new StatusEffect { IdentifierName = name, EffectFamily = family }).ToArray();
launcher.AddComponent<ShootProjectile>().BaseProjectile = projectile.transform;

// A loaded level with one local character.
NetworkLevelLoader.Instance = new NetworkLevelLoader { IsOverallLoadingDone = true };
CharacterManager.Instance = new CharacterManager();
CharacterManager.Instance.LocalCharacters.Add(new Character { Name = "Player" });

while (MonoBehaviour.RunFrame())
{
}
