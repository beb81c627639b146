using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using JinxIt;
using UnityEngine;
using Xunit;

namespace JinxIt.Tests
{
    public class DrawTests
    {
        static readonly MethodInfo s_tryTrigger = AccessTools.Method(typeof(AddStatusEffectRandom), "TryTriggerConditions", Type.EmptyTypes);

        static DrawTests()
        {
            // Loaded as the loader does, once in the whole run: patching twice would stack the
            // patches and break the restore of ForceID.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        static StatusEffect[] Hexes(int count)
        {
            return Enumerable.Range(0, count).Select(i => new StatusEffect { IdentifierName = "Hex" + i }).ToArray();
        }

        // An effect drawing from hexes, aimed at a character that carries those of the given indices.
        static AddStatusEffectRandom Aim(StatusEffect[] hexes, params int[] carried)
        {
            AddStatusEffectRandom effect = new GameObject("Hit").AddComponent<AddStatusEffectRandom>();
            effect.Statuses = hexes;
            var character = new Character();
            foreach (int i in carried)
            {
                character.StatusEffectMngr.AddStatusEffect(hexes[i], null);
            }
            AccessTools.FieldRefAccess<Effect, Character>("m_affectedCharacter")(effect) = character;
            return effect;
        }

        static int Draw(AddStatusEffectRandom effect)
        {
            s_tryTrigger.Invoke(effect, null);
            return AccessTools.FieldRefAccess<AddStatusEffectRandom, int>("m_id")(effect);
        }

        [Fact]
        public void DrawLandsOnHexesTheTargetLacksAndRestoresForceID()
        {
            AddStatusEffectRandom effect = Aim(Hexes(4), 0, 2);
            var landed = Enumerable.Range(0, 200).Select(_ =>
            {
                int id = Draw(effect);
                Assert.Equal(-1, effect.ForceID);
                return id;
            }).Distinct().OrderBy(i => i);
            Assert.Equal(new[] { 1, 3 }, landed);
        }

        [Fact]
        public void ForceIDSetElsewhereIsKept()
        {
            AddStatusEffectRandom effect = Aim(Hexes(3), 2);
            effect.ForceID = 2;
            Assert.Equal(2, Draw(effect));
            Assert.Equal(2, effect.ForceID);
        }

        [Fact]
        public void PickMissingLeavesTheDrawAloneUnlessSomeButNotAllAreMissing()
        {
            StatusEffect[] hexes = Hexes(3);
            var target = new StatusEffectManager();
            Assert.Equal(-1, JinxPatches.PickMissing(null, target));
            Assert.Equal(-1, JinxPatches.PickMissing(hexes, null));
            Assert.Equal(-1, JinxPatches.PickMissing(hexes, target));
            foreach (StatusEffect hex in hexes)
            {
                target.AddStatusEffect(hex, null);
            }
            Assert.Equal(-1, JinxPatches.PickMissing(hexes, target));

            // With a null entry and nothing on the target, the two real hexes are missing but not
            // all three entries, so one of the two is picked and never the null one.
            StatusEffect[] withNull = { hexes[0], null, hexes[2] };
            for (int i = 0; i < 50; i++)
            {
                Assert.Contains(JinxPatches.PickMissing(withNull, new StatusEffectManager()), new[] { 0, 2 });
            }
        }
    }
}
