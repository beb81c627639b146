// Stand-in for the game's classes that JinxIt reads and patches, with their data and the plain
// random-hex draw; choosing a hex the target lacks is left to the plug-in's patch.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Effect : MonoBehaviour
{
    protected Character m_affectedCharacter;
}

public class AddStatusEffect : Effect
{
    public int BaseChancesToContract;
}

public class AddStatusEffectRandom : AddStatusEffect
{
    public StatusEffect[] Statuses;
    public int ForceID = -1;
    // The index of the hex drawn last.
    protected int m_id;

    protected void TryTriggerConditions()
    {
        m_id = ForceID >= 0 ? ForceID : Random.Range(0, Statuses.Length);
    }
}

public class StatusEffectFamily
{
    public string Name;
}

public class StatusEffect
{
    public string IdentifierName;
    public StatusEffectFamily EffectFamily;
}

// The statuses on one character.
public class StatusEffectManager
{
    readonly List<StatusEffect> m_statuses = new List<StatusEffect>();

    public StatusEffect GetStatusEffectOfName(string identifierName) => m_statuses.Find(s => s.IdentifierName == identifierName);

    public void AddStatusEffect(StatusEffect status, Character source) => m_statuses.Add(status);

    public void RemoveStatusWithIdentifierName(string identifierName) => m_statuses.RemoveAll(s => s.IdentifierName == identifierName);
}

public class Character
{
    public string Name;
    public StatusEffectManager StatusEffectMngr = new StatusEffectManager();
}

public class CharacterManager
{
    public static CharacterManager Instance;
    public readonly List<Character> LocalCharacters = new List<Character>();

    // Null until a local character is there.
    public Character GetFirstLocalCharacter() => LocalCharacters.FirstOrDefault();
}

public class NetworkLevelLoader
{
    public static NetworkLevelLoader Instance;
    public bool IsOverallLoadingDone;
}

public class Item : MonoBehaviour
{
    public string Name;
    public int ItemID;
    public Sprite ItemIcon;
}

public class ShootProjectile : MonoBehaviour
{
    public Component BaseProjectile;
}

public class ResourcesPrefabManager
{
    // The item prefabs, by item ID.
    public static readonly Dictionary<string, Item> ITEM_PREFABS = new Dictionary<string, Item>();
}
