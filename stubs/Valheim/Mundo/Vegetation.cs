// Stand-in for Valheim's world objects that grow or lie in the wild: trees (TreeBase), logs
// (TreeLog), rocks (MineRock, MineRock5), bushes and other breakables (Destructible) and plants
// (Pickable). The code only tells them apart by their component.
using UnityEngine;

public class TreeBase : MonoBehaviour
{
}

public class TreeLog : MonoBehaviour
{
}

public class MineRock : MonoBehaviour
{
}

public class MineRock5 : MonoBehaviour
{
}

public class Destructible : MonoBehaviour
{
}

public class Pickable : MonoBehaviour
{
}
