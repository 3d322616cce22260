// Small working replacement of the Jotunn library, part CustomPrefab: a mod's prefab that
// PrefabManager adds to the game's ZNetScene.
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }
        /// <summary>Whether the prefab holds mock references to game assets to mend; the mod's prefabs
        /// refer to the game's objects directly, so there is nothing to mend.</summary>
        public bool FixReference { get; set; }

        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
            FixReference = fixReference;
        }

        public bool IsValid() => Prefab;

        public override string ToString() => Prefab ? Prefab.name : "(no prefab)";
    }
}
