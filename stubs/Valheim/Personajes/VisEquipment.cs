// Stand-in for Valheim's VisEquipment: what a character shows in its hands and on its back. The
// owner writes the items' prefab hashes to the ZDO (ZDOVars.s_rightItem, s_leftItem,
// s_rightBackItem, s_leftBackItem); each frame the hashes are read and a copy of the item prefab's
// "attach" child (on the back its "attach_back", if it has one) is hung on the hand or back joint.
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
	public Transform m_leftHand;
	public Transform m_rightHand;
	public Transform m_backMelee;
	public Transform m_backTwohandedMelee;
	public Transform m_backBow;
	public SkinnedMeshRenderer m_bodyModel;

	private ZNetView m_nview;
	// Per slot (right, left, right back, left back): the item's prefab name, the hash shown, the instance.
	private readonly string[] m_items = { "", "", "", "" };
	private readonly int[] m_current = new int[4];
	private readonly GameObject[] m_instances = new GameObject[4];

	private static int[] Keys => new[] { ZDOVars.s_rightItem, ZDOVars.s_leftItem, ZDOVars.s_rightBackItem, ZDOVars.s_leftBackItem };

	private void Awake() => m_nview = GetComponent<ZNetView>();
	private void Update() => UpdateVisuals();

	public void SetRightItem(string name) => SetItem(0, name);
	public void SetLeftItem(string name, int variant) => SetItem(1, name);
	public void SetRightBackItem(string name) => SetItem(2, name);
	public void SetLeftBackItem(string name, int variant) => SetItem(3, name);

	private void SetItem(int slot, string name)
	{
		name = name ?? "";
		if (m_items[slot] == name) return;
		m_items[slot] = name;
		if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(Keys[slot], Hash(name));
	}

	private static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

	public void UpdateVisuals()
	{
		ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
		for (int slot = 0; slot < 4; slot++)
		{
			int hash = zdo != null ? zdo.GetInt(Keys[slot], 0) : Hash(m_items[slot]);
			if (hash == m_current[slot]) continue;
			if (m_instances[slot] != null) Destroy(m_instances[slot]);
			m_instances[slot] = null;
			m_current[slot] = hash;
			if (hash != 0) m_instances[slot] = slot < 2 ? AttachItem(hash, 0, slot == 0 ? m_rightHand : m_leftHand) : AttachBackItem(hash, slot == 2);
		}
	}

	/// <summary>On the back: a two-handed weapon on its own joint, other right-hand items as melee,
	/// left-hand items as a bow.</summary>
	private GameObject AttachBackItem(int hash, bool rightHand)
	{
		GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
		ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
		if (drop == null) return null;
		Transform joint = !rightHand ? m_backBow
			: drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ? m_backTwohandedMelee : m_backMelee;
		return AttachItem(hash, 0, joint, false, true);
	}

	/// <summary>Hangs a copy of the item prefab's "attach" child (on the back its "attach_back", if
	/// any) on the joint, with its colliders off.</summary>
	public GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
	{
		GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
		if (prefab == null || joint == null) return null;
		Transform source = (backAttach ? prefab.transform.Find("attach_back") : null) ?? prefab.transform.Find("attach");
		if (source == null) return null;
		GameObject instance = Instantiate(source.gameObject);
		instance.SetActive(true);
		foreach (Collider collider in instance.GetComponentsInChildren<Collider>()) collider.enabled = false;
		instance.transform.SetParent(joint, false);
		instance.transform.localPosition = Vector3.zero;
		instance.transform.localRotation = Quaternion.identity;
		return instance;
	}
}
