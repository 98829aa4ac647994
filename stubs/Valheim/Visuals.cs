// Stand-in for the host (Valheim): equipment visuals and animation/transform sync - VisEquipment, ZSyncAnimation, ZSyncTransform.
using System.Collections.Generic;
using UnityEngine;

// Keeps what is set (readable back through the internal fields) and, on the owner, publishes it to the ZDO as Valheim does.
public class VisEquipment : MonoBehaviour
{
    private static readonly int s_hairItem = "HairItem".GetStableHashCode();
    private static readonly int s_beardItem = "BeardItem".GetStableHashCode();
    private static readonly int s_shoulderItem = "ShoulderItem".GetStableHashCode();
    private static readonly int s_shoulderItemVariant = "ShoulderItemVariant".GetStableHashCode();
    private static readonly int s_leftItem = "LeftItem".GetStableHashCode();
    private static readonly int s_leftItemVariant = "LeftItemVariant".GetStableHashCode();
    private static readonly int s_skinColor = "SkinColor".GetStableHashCode();
    private static readonly int s_hairColor = "HairColor".GetStableHashCode();

    public Transform m_leftHand;
    public Transform m_rightHand;

    private ZNetView m_nview;
    internal int m_modelIndex;
    internal int m_hairItem;
    internal int m_beardItem;
    internal int m_chestItem;
    internal int m_legItem;
    internal int m_helmetItem;
    internal int m_shoulderItem;
    internal int m_shoulderItemVariant;
    internal int m_rightItem;
    internal int m_rightItemVariant;
    internal int m_leftItem;
    internal int m_leftItemVariant;
    internal Vector3 m_skinColor = Vector3.one;
    internal Vector3 m_hairColor = Vector3.one;

    /// <summary>
    /// This stub only records the settings and builds no item or hair instances on m_leftHand or
    /// m_rightHand. Valheim's VisEquipment attaches those models when it updates its visuals.
    /// </summary>
    private void Awake() => m_nview = GetComponent<ZNetView>();

    private static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

    private ZDO OwnedZdo() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner() ? m_nview.GetZDO() : null;

    private void Publish(int key, int value) => OwnedZdo()?.Set(key, value, false);

    public void SetModel(int index)
    {
        m_modelIndex = index;
        Publish(ZDOVars.s_modelIndex, index);
    }

    public void SetSkinColor(Vector3 color)
    {
        m_skinColor = color;
        OwnedZdo()?.Set(s_skinColor, color);
    }

    public void SetHairColor(Vector3 color)
    {
        m_hairColor = color;
        OwnedZdo()?.Set(s_hairColor, color);
    }

    public void SetHairItem(int hash)
    {
        m_hairItem = hash;
        Publish(s_hairItem, hash);
    }

    public void SetBeardItem(int hash)
    {
        m_beardItem = hash;
        Publish(s_beardItem, hash);
    }

    public void SetChestItem(string name) => SetChestItem(Hash(name));

    public void SetChestItem(int hash)
    {
        m_chestItem = hash;
        Publish(ZDOVars.s_chestItem, hash);
    }

    public void SetLegItem(string name) => SetLegItem(Hash(name));

    public void SetLegItem(int hash)
    {
        m_legItem = hash;
        Publish(ZDOVars.s_legItem, hash);
    }

    public void SetHelmetItem(string name) => SetHelmetItem(Hash(name));

    public void SetHelmetItem(int hash)
    {
        m_helmetItem = hash;
        Publish(ZDOVars.s_helmetItem, hash);
    }

    public void SetShoulderItem(string name, int variant) => SetShoulderItem(Hash(name), variant, 0);

    public void SetShoulderItem(int hash, int variant, int quality)
    {
        m_shoulderItem = hash;
        m_shoulderItemVariant = variant;
        Publish(s_shoulderItem, hash);
        Publish(s_shoulderItemVariant, variant);
    }

    public void SetRightItemVisual(string name, int variant = 0) => SetRightItemVisual(Hash(name), variant);

    public void SetRightItemVisual(int hash, int variant)
    {
        m_rightItem = hash;
        m_rightItemVariant = variant;
        Publish(ZDOVars.s_rightItem, hash);
    }

    internal void SetLeftItem(string name, int variant)
    {
        m_leftItem = Hash(name);
        m_leftItemVariant = variant;
        Publish(s_leftItem, m_leftItem);
        Publish(s_leftItemVariant, variant);
    }
}

// Sets the Animator in the children and, on the owner, the ZDO at Valheim's key 438569 + parameter hash (bools as 0/1 ints).
public class ZSyncAnimation : MonoBehaviour
{
    private const int ZdoKeyBase = 438569;

    public List<string> m_syncBools = new List<string>();
    public List<string> m_syncInts = new List<string>();
    public bool m_smoothCharacterSpeeds = true;

    private ZNetView m_nview;
    private Animator m_animator;
    private int[] m_boolHashes = new int[0];

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
        m_boolHashes = m_syncBools == null ? new int[0] : m_syncBools.ConvertAll(GetHash).ToArray();
    }

    public static int GetHash(string name) => Animator.StringToHash(name);

    private ZDO OwnedZdo() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner() ? m_nview.GetZDO() : null;

    public bool HasParameter(string name, AnimatorControllerParameterType type)
    {
        if (m_animator == null || string.IsNullOrEmpty(name)) return false;
        foreach (AnimatorControllerParameter parameter in m_animator.parameters)
            if (parameter.name == name && parameter.type == type) return true;
        return false;
    }

    public void SetBool(string name, bool value)
    {
        int hash = GetHash(name);
        if (m_animator != null)
        {
            if (m_animator.GetBool(hash) == value) return;
            m_animator.SetBool(hash, value);
        }
        OwnedZdo()?.Set(ZdoKeyBase + hash, value ? 1 : 0, false);
    }

    public void SetFloat(string name, float value)
    {
        int hash = GetHash(name);
        if (m_animator != null)
        {
            if (m_animator.GetFloat(hash) == value) return;
            m_animator.SetFloat(hash, value);
        }
        OwnedZdo()?.Set(ZdoKeyBase + hash, value);
    }

    public void SetInt(string name, int value)
    {
        int hash = GetHash(name);
        if (m_animator != null)
        {
            if (m_animator.GetInteger(hash) == value) return;
            m_animator.SetInteger(hash, value);
        }
        OwnedZdo()?.Set(ZdoKeyBase + hash, value, false);
    }

    /// <summary>
    /// Only the local Animator gets the trigger in this stub. Valheim's ZSyncAnimation also sends
    /// it to the other clients, so remote copies never see it here.
    /// </summary>
    public void SetTrigger(string name)
    {
        if (m_animator != null) m_animator.SetTrigger(name);
    }
}

// The owner writes the transform into its ZDO after each frame; others follow the ZDO.
public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;
    public bool m_syncBodyVelocity;
    public bool m_characterParentSync;

    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>
    /// Only position and rotation are copied, and non-owners jump straight to the ZDO value.
    /// Valheim's ZSyncTransform smooths remote motion and also honours m_syncScale,
    /// m_syncBodyVelocity and m_characterParentSync, which this stub ignores.
    /// </summary>
    private void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            if (m_syncPosition && zdo.GetPosition() != transform.position) zdo.SetPosition(transform.position);
            if (m_syncRotation && zdo.GetRotation() != transform.rotation) zdo.SetRotation(transform.rotation);
        }
        else
        {
            if (m_syncPosition) transform.position = zdo.GetPosition();
            if (m_syncRotation) transform.rotation = zdo.GetRotation();
        }
    }
}
