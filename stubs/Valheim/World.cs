// Stand-in for the game's own assembly (not the game): characters and the local player, creatures, damage areas,
// smoke, flickering lights, building wear and mine rocks, with the members GapCloser uses and the game's part of
// the methods it patches.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class HitData
{
    public Vector3 m_point;
    public Collider m_hitCollider;
    public float m_radius;
    /// <summary>
    /// Damage is a single float in this stub, while the game's HitData carries a DamageTypes value
    /// with separate kinds of damage.
    /// </summary>
    public float m_damage = 10f;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public virtual bool IsDead() => false;
    public virtual bool IsTeleporting() => false;
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    private RaycastHit[] m_raycastHoverHits = new RaycastHit[64];
    private int m_interactMask = -1;
    public GameObject m_hovering;
    public CraftingStation m_currentStation;
    public bool m_sleeping;
    public readonly List<string> m_learned = new List<string>();

    private bool m_teleporting;
    private bool m_distantTeleport;
    private float m_teleportTimer;
    private float m_teleportCooldown = 10f;
    private Vector3 m_teleportFromPos;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;

    private void Awake()
    {
        s_players.Add(this);
        m_inventory.m_onChanged = OnInventoryChanged;
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() => m_localPlayer = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie) { }

    private void Update()
    {
        if (this != m_localPlayer) return;
        FindHoverObject(out m_hovering);
        UpdateTeleport(Time.deltaTime);
    }

    // Carrying a material teaches it; every change of the inventory checks which recipes can be learned now.
    private void OnInventoryChanged()
    {
        foreach (var item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
        UpdateKnownRecipesList();
    }

    public void AddKnownStation(CraftingStation station, int level)
    {
        if (!m_knownStations.TryGetValue(station.m_name, out int had) || had < level) m_knownStations[station.m_name] = level;
    }

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public void AddKnownRecipe(string name) => m_knownRecipes.Add(name);
    public HashSet<string> GetKnownRecipes() => new HashSet<string>(m_knownRecipes);
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public override bool IsTeleporting() => m_teleporting;
    public bool IsSleeping() => m_sleeping;

    // Learns each enabled recipe whose station and materials the character knows.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateKnownRecipesList()
    {
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (!recipe.m_enabled || recipe.m_item == null) continue;
            string name = recipe.m_item.m_itemData.m_shared.m_name;
            if (m_knownRecipes.Contains(name) || !HaveRequirements(recipe, true, 0, 1)) continue;
            m_knownRecipes.Add(name);
            m_learned.Add(name);
        }
    }

    // Discovering: the station known at the recipe's level, then the materials.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        if (discover)
        {
            if (piece.m_craftingStation != null
                && (!m_knownStations.TryGetValue(piece.m_craftingStation.m_name, out int level) || level < piece.m_minStationLevel))
                return false;
        }
        else if (piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null)
            return false;
        return HaveRequirementItems(piece, discover, qualityLevel, amount);
    }

    // Discovering: each counted material carried once (any one of them with m_requireOnlyOneIngredient);
    // crafting: enough of each in the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement resource in piece.m_resources)
        {
            if (resource.m_resItem == null || resource.m_upgraderResource || resource.m_amount <= 0) continue;
            string name = resource.m_resItem.m_itemData.m_shared.m_name;
            bool have = discover ? m_knownMaterial.Contains(name) : m_inventory.CountItems(name) >= resource.m_amount * amount;
            if (piece.m_requireOnlyOneIngredient)
            {
                if (have) return true;
            }
            else if (!have)
                return false;
        }
        return !piece.m_requireOnlyOneIngredient;
    }

    // The hammer's check for a building piece.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation != null)
        {
            if (mode == RequirementMode.IsKnown || mode == RequirementMode.CanAlmostBuild)
            {
                if (!m_knownStations.ContainsKey(piece.m_craftingStation.m_name)) return false;
            }
            else if (CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null)
                return false;
        }
        foreach (Piece.Requirement resource in piece.m_resources)
        {
            if (resource.m_resItem == null || resource.m_amount <= 0) continue;
            string name = resource.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown ? !m_knownMaterial.Contains(name)
                : mode == RequirementMode.CanAlmostBuild ? !m_inventory.HaveItem(name)
                : m_inventory.CountItems(name) < resource.m_amount)
                return false;
        }
        return true;
    }

    // Takes the resources of a recipe or piece out of the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement resource in requirements)
            if (resource.m_resItem != null && resource.m_amount > 0)
                m_inventory.RemoveItem(resource.m_resItem.m_itemData.m_shared.m_name, resource.m_amount * multiplier);
    }

    // The hover ray from the main camera; the nearest hit is what the player looks at.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FindHoverObject(out GameObject hover)
    {
        hover = null;
        Camera eye = Camera.main;
        if (eye == null) return;
        int count = Physics.RaycastNonAlloc(eye.transform.position, eye.transform.forward, m_raycastHoverHits, 50f, m_interactMask);
        float nearest = float.PositiveInfinity;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = m_raycastHoverHits[i];
            if (hit.collider == null || hit.distance >= nearest || hit.collider.attachedRigidbody?.gameObject == gameObject) continue;
            nearest = hit.distance;
            hover = hit.collider.gameObject;
        }
    }

    // Starts a trip, refused while one runs or within 2 s of the last.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || m_teleportCooldown < 2f) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportCooldown = 0f;
        m_teleportFromPos = transform.position;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    // A trip: after 2 s the player is moved; a portal trip waits until 8 s and then for the destination to be
    // ready, 15 s at the most.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            m_teleportCooldown += dt;
            return;
        }
        m_teleportCooldown = 0f;
        m_teleportTimer += dt;
        if (m_teleportTimer <= 2f) return;
        transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
        if (!m_distantTeleport)
            m_teleporting = false;
        else if (m_teleportTimer > 8f && ZNetScene.instance.IsAreaReady(m_teleportTargetPos))
            m_teleporting = false;
        else if (m_teleportTimer > 15f)
            m_teleporting = false;
    }
}

public class Tameable : MonoBehaviour
{
    private Character m_character;

    private void Awake() => m_character = GetComponent<Character>();

    public string GetHoverText() => m_character != null ? m_character.m_name + " (tame)" : "";
}

public class Procreation : MonoBehaviour
{
    private Character m_character;
    public float m_pregnancyDuration = 10f;

    private void Awake() => m_character = GetComponent<Character>();
}

// A damage area; one that does not use triggers only warns when its trigger damage is called.
public class Aoe : MonoBehaviour
{
    public bool m_useTriggers;
    public int m_triggerHits;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CauseTriggerDamage(Collider collider, bool onTriggerEnter)
    {
        if (!m_useTriggers)
        {
            Debug.LogWarning("AOE Trigger damage is disabled on " + name + ", but it is being called");
            return;
        }
        m_triggerHits++;
    }

    private void OnTriggerStay(Collider collider) => CauseTriggerDamage(collider, false);

    // What the physics engine does for a collider inside the area.
    public void Touch(Collider collider) => OnTriggerStay(collider);
}

public class SmokeSpawner : MonoBehaviour
{
    public GameObject m_smokePrefab;
    public float m_interval = 0.5f;
    private float m_time;
    public GameObject m_lastSmoke;

    private void Update()
    {
        m_time += Time.deltaTime;
        if (m_time < m_interval) return;
        m_time = 0f;
        Spawn(Time.time);
    }

    // One smoke ball at the spawner.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn(float time)
    {
        if (m_smokePrefab == null) return;
        m_lastSmoke = Instantiate(m_smokePrefab, transform.position, transform.rotation);
    }
}

public class LightFlicker : MonoBehaviour
{
    public float m_flickerIntensity = 0.1f;
    public float m_flickerSpeed = 10f;
    public float m_ttl;
    private Light m_light;
    private float m_baseIntensity = 1f;
    private float m_time;

    private void Awake()
    {
        m_light = GetComponent<Light>();
        if (m_light != null) m_baseIntensity = m_light.intensity;
    }

    private void Update() => CustomUpdate(Time.deltaTime, Time.time);

    // The flicker's own clock moves on, and the light's intensity follows it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float deltaTime, float time)
    {
        m_time += deltaTime;
        if (m_light == null) return;
        float flicker = Mathf.Sin(m_time * m_flickerSpeed) * m_flickerIntensity;
        m_light.intensity = m_baseIntensity * (1f + flicker);
    }
}

public class LightLod : MonoBehaviour
{
    private float m_baseRange = 10f;
    private void Awake() { var light = GetComponent<Light>(); if (light != null) m_baseRange = light.range; }
}

/// <summary>
/// Door has no behaviour in this stub, while the game's door opens and closes when used.
/// </summary>
public class Door : MonoBehaviour { }

public class WearNTear : MonoBehaviour
{
    public GameObject m_new, m_worn, m_broken, m_wet, m_snow, m_snowWorn, m_snowBroken;
    private GameObject m_ashroof;
    private float m_health = 100f;

    public void Damage(float damage) => SetHealthVisual(Mathf.Max(0f, m_health -= damage) / 100f, true);

    // Shows the part for the health: new above 75 %, worn above 25 %, broken below.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetHealthVisual(float health, bool triggerEffects)
    {
        if (m_new != null) m_new.SetActive(health > 0.75f);
        if (m_worn != null) m_worn.SetActive(health > 0.25f && health <= 0.75f);
        if (m_broken != null) m_broken.SetActive(health <= 0.25f);
    }
}

public class MineRock5 : MonoBehaviour, IDestructible, Hoverable
{
    private class HitArea
    {
        public Collider m_collider;
        public MeshRenderer m_meshRenderer;
        public MeshFilter m_meshFilter;
        public float m_health;
        public BoundData m_bound;
        public bool m_supported;
    }

    private struct BoundData
    {
        public Vector3 m_pos;
        public Quaternion m_rot;
        public Vector3 m_size;
    }

    private static int m_rayMask = -1;
    private static int m_groundLayer = 11;
    private static readonly Collider[] m_tempColliders = new Collider[128];

    public string m_name = "Rock";
    public float m_health = 50f;
    private ZNetView m_nview;
    private List<HitArea> m_hitAreas;
    private bool m_haveSetupBounds;
    public int m_broken;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas = new List<HitArea>();
        foreach (var collider in GetComponentsInChildren<Collider>())
            m_hitAreas.Add(new HitArea
            {
                m_collider = collider,
                m_meshFilter = collider.GetComponent<MeshFilter>(),
                m_meshRenderer = collider.GetComponent<MeshRenderer>(),
                m_health = m_health,
            });
    }

    // Each part's box from its collider, relative to the rock.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupColliders()
    {
        Vector3 position = transform.position;
        foreach (HitArea area in m_hitAreas)
        {
            Bounds bounds = area.m_collider.bounds;
            area.m_bound.m_pos = bounds.center - position;
            area.m_bound.m_size = bounds.extents;
            area.m_bound.m_rot = Quaternion.identity;
        }
    }

    // A part touching the ground or anything outside the rock, or a supported part, is supported; the others are not.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSupport()
    {
        if (!m_haveSetupBounds)
        {
            SetupColliders();
            m_haveSetupBounds = true;
        }
        foreach (HitArea area in m_hitAreas) area.m_supported = false;
        Vector3 position = transform.position;
        for (int pass = 0; pass < 3; pass++)
            foreach (HitArea area in m_hitAreas)
            {
                if (area.m_supported) continue;
                int count = Physics.OverlapBoxNonAlloc(position + area.m_bound.m_pos, area.m_bound.m_size, m_tempColliders, area.m_bound.m_rot, m_rayMask);
                for (int i = 0; i < count; i++)
                {
                    Collider other = m_tempColliders[i];
                    if (other == area.m_collider || other.attachedRigidbody != null || other.isTrigger) continue;
                    HitArea part = m_hitAreas.FirstOrDefault(a => a.m_collider == other);
                    bool holds = other.gameObject.layer == m_groundLayer
                        || other.GetComponentInParent<IDestructible>() == null
                        || (part == null ? other.transform.position.y < position.y : part.m_supported && part.m_health > 0f);
                    if (!holds) continue;
                    area.m_supported = true;
                    break;
                }
            }
    }

    // A hit breaks the parts it reaches, then the unsupported ones fall.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        bool broke = false;
        for (int i = 0; i < m_hitAreas.Count; i++)
        {
            HitArea area = m_hitAreas[i];
            if (area.m_health <= 0f) continue;
            bool reached = hit.m_hitCollider == area.m_collider
                || (hit.m_radius > 0f && area.m_collider.bounds.SqrDistance(hit.m_point) <= hit.m_radius * hit.m_radius);
            if (!reached) continue;
            area.m_health -= hit.m_damage;
            if (area.m_health > 0f) continue;
            BreakArea(i);
            broke = true;
        }
        if (!broke) return;
        UpdateSupport();
        for (int i = 0; i < m_hitAreas.Count; i++)
            if (!m_hitAreas[i].m_supported && m_hitAreas[i].m_health > 0f) BreakArea(i);
    }

    private void BreakArea(int index)
    {
        HitArea area = m_hitAreas[index];
        area.m_health = 0f;
        area.m_collider.gameObject.SetActive(false);
        m_broken++;
        if (m_hitAreas.All(a => a.m_health <= 0f)) Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name;

    public string GetHoverName() => m_name;
}

public class Fermenter : MonoBehaviour
{
    /// <summary>
    /// Awake does nothing in this stub, while the game's Fermenter sets itself up in Awake.
    /// </summary>
    private void Awake() { }
}
