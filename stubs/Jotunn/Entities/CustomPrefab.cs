// Small working replacement of the Jotunn library, part CustomPrefab: a mod's prefab that
// PrefabManager adds to the game's ZNetScene.
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }

        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
        }

        public bool IsValid() => Prefab;

        public override string ToString() => Prefab ? Prefab.name : "(no prefab)";
    }
}
