// Stand-in for the game's buildable pieces and world objects (the game can't be had here): seats,
// pieces and build tables, items, containers, crafting stations, trees and wards.
using UnityEngine;
using System.Collections.Generic;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

/// <summary>A seat: a character attaches at m_attachPoint and stands up at m_detachOffset from it.</summary>
public class Chair : MonoBehaviour
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset;
    public string m_attachAnimation = "attach_chair";
    public float m_hoverOffset;
    public bool m_inShip;

    /// <summary>True while some player in the scene is attached at this seat's point.</summary>
    protected bool IsInUse()
    {
        foreach (GameObject go in Engine.objects)
        {
            Player p = go && !go.IsPrefab ? go.GetComponent<Player>() : null;
            if (p && p.IsAttached() && m_attachPoint && p.GetAttachPoint() == m_attachPoint) return true;
        }
        return false;
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel;
        public bool m_recover = true;
    }

    public string m_name = "", m_description = "", m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
}

/// <summary>A build tool's list of buildable pieces.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData { }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Container : MonoBehaviour { }

public class TreeBase : MonoBehaviour { }

/// <summary>A ward: only its owner may use things within m_radius of it.</summary>
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
    public long m_owner;

    /// <summary>False when an enabled ward owned by someone else covers the point.</summary>
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        foreach (GameObject go in Engine.objects)
        {
            PrivateArea ward = go && !go.IsPrefab ? go.GetComponent<PrivateArea>() : null;
            if (ward && ward.enabled && ward.m_owner != ZNet.GetUID() && Vector3.Distance(point, ward.transform.position) <= ward.m_radius + radius) return false;
        }
        return true;
    }
}
