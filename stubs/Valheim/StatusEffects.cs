// Stand-in for the host (Valheim): status effects - StatusEffect and each character's SEMan.
using System.Collections.Generic;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public bool m_hidden;
    public float m_ttl;
    internal float m_time;

    internal int NameHash() => name.GetStableHashCode();

    public virtual bool IsDone() => m_ttl > 0f && m_time >= m_ttl;

    internal void ResetTime() => m_time = 0f;

    internal StatusEffect Clone()
    {
        StatusEffect copy = Instantiate(this);
        copy.name = name;
        return copy;
    }
}

// Effects are looked up by the hash of their object name in ObjectDB.m_StatusEffects and kept as clones; they age each fixed step.
public class SEMan
{
    private readonly Character m_character;
    private readonly ZNetView m_nview;
    internal readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = 0)
    {
        if (nameHash == 0) return null;
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return null;
        }
        if (ObjectDB.instance == null) return null;
        foreach (StatusEffect effect in ObjectDB.instance.m_StatusEffects)
            if (effect != null && effect.NameHash() == nameHash) return AddStatusEffect(effect, resetTime, itemLevel, skillLevel);
        return null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return null;
        }
        StatusEffect clone = statusEffect.Clone();
        m_statusEffects.Add(clone);
        return clone;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_statusEffects)
            if (effect != null && effect.NameHash() == nameHash) return effect;
        return null;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        return effect != null && m_statusEffects.Remove(effect);
    }

    /// <summary>
    /// This stub only ages effects and drops the finished ones; in Valheim each effect's own
    /// per-step update also runs, and removing an effect stops it.
    /// </summary>
    internal void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects)
            if (effect != null) effect.m_time += dt;
        m_statusEffects.RemoveAll(effect => effect == null || effect.IsDone());
    }
}
