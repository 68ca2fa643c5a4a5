// Stand-in for the game's weapons: WeaponHandler (when to attack), Weapon, MeleeWeapon (the swing), CollisionWeapon
// (damage on contact), CollisionSound, RangeWeapon (the throw), projectiles (MoveTransform, ProjectileHit, ObjectToSpawn)
// and Explosion.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;

// Starts the weapons' attacks on the target while it is in reach; each cooldown runs a little longer or shorter.
public class WeaponHandler : MonoBehaviour
{
    public enum ForceWeapon { None, Left, Right }

    public Weapon leftWeapon, rightWeapon;
    public event Action<Unit, Vector3, Rigidbody, Vector3, ForceWeapon> AttackStarted;
    [SerializeField] DataHandler data;
    float stopUntil;

    public float Reach => Mathf.Max(1f, Mathf.Max(rightWeapon ? rightWeapon.maxRange : 0f, leftWeapon ? leftWeapon.maxRange : 0f));

    void Awake() { if (!data) data = GetComponentInParent<DataHandler>(); }

    // The weapons rest for this long from now (a later call replaces an earlier one, so a short call ends a long rest).
    public void StopAttacksFor(float seconds) { stopUntil = Time.time + seconds; }

    void Update()
    {
        if (!data || data.Dead || !data.mainRig) return;
        float dt = Time.deltaTime;
        if (rightWeapon) rightWeapon.internalCounter += dt;
        if (leftWeapon) leftWeapon.internalCounter += dt;
        DataHandler target = data.targetData;
        if (!GameStateManager.InBattle || Time.time < stopUntil || data.fallTime > 0f || !target || target.Dead || !target.mainRig) return;
        Attack(rightWeapon, ForceWeapon.Right, target);
        Attack(leftWeapon, ForceWeapon.Left, target);
    }

    void Attack(Weapon w, ForceWeapon which, DataHandler target)
    {
        if (!w || !w.isActiveAndEnabled || w.internalCounter < w.internalCooldown) return;
        Vector3 to = target.mainRig.position - data.mainRig.position;
        if (to.magnitude > w.maxRange) return;
        AttackStarted?.Invoke(data.unit, target.mainRig.position, target.mainRig, to.normalized, which);
        if (w.Attack(target.mainRig.position, target.mainRig, Vector3.zero)) w.internalCounter = -UnityEngine.Random.Range(0f, 0.25f) * w.internalCooldown;
    }
}

public abstract class Weapon : MonoBehaviour
{
    public DataHandler connectedData;
    public float internalCooldown = 1f, internalCounter, maxRange = 1.5f;

    public abstract bool Attack(Vector3 position, Rigidbody targetRig, Vector3 forcedDirection);
}

// A swing: the weapon leaves the hand for the target along its force curve and comes back; between swings it stays
// in the hand.
public class MeleeWeapon : Weapon
{
    public AnimationCurve forceCurve;
    public bool isSwinging;
    Vector3 rest;
    Rigidbody rig;

    void Start()
    {
        rest = transform.localPosition;
        rig = GetComponent<Rigidbody>();
    }

    void FixedUpdate()
    {
        if (isSwinging) return;
        transform.localPosition = rest;
        if (rig && !rig.isKinematic) { rig.velocity = Vector3.zero; rig.angularVelocity = Vector3.zero; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Attack(Vector3 position, Rigidbody targetRig, Vector3 forcedDirection)
    {
        if (isSwinging || !targetRig || !isActiveAndEnabled) return false;
        StartCoroutine(Swing(targetRig));
        return true;
    }

    IEnumerator Swing(Rigidbody target)
    {
        isSwinging = true;
        Transform t = transform;
        float len = forceCurve != null && forceCurve.length > 0 ? forceCurve[forceCurve.length - 1].time : 0.5f;
        float peak = 0f;
        if (forceCurve != null) for (int i = 0; i < forceCurve.length; i++) peak = Mathf.Max(peak, forceCurve[i].value);
        for (float time = 0f; time < len && target && connectedData && !connectedData.Dead; time += Time.deltaTime)
        {
            float reach = forceCurve != null && peak > 0f ? Mathf.Clamp01(forceCurve.Evaluate(time) / peak) : Mathf.Sin(Mathf.PI * time / len);
            Vector3 home = t.parent ? t.parent.TransformPoint(rest) : rest;
            t.position = Vector3.Lerp(home, target.position, reach);
            yield return null;
        }
        t.localPosition = rest;
        isSwinging = false;
    }
}

// Deals its damage to the unit it collides with while it swings, pushes that unit (the impact force over the unit's
// whole mass) and tells its listeners.
public class CollisionWeapon : MonoBehaviour
{
    public float damage = 50f, onImpactForce = 100f;
    public float cooldown = 0.3f;
    Action<Collision, float, Vector3> dealDamage;
    float lastHit = -1f;

    public void AddDealDamageAction(Action<Collision, float, Vector3> action) { dealDamage += action; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnCollisionEnter(Collision collision)
    {
        Rigidbody rig = collision != null ? collision.rigidbody : null;
        MeleeWeapon melee = GetComponent<MeleeWeapon>();
        if (!rig || (melee && !melee.isSwinging) || Time.time < lastHit + cooldown) return;
        Unit victim = rig.GetComponentInParent<Unit>();
        Weapon w = GetComponent<Weapon>();
        DataHandler own = w && w.connectedData ? w.connectedData : GetComponentInParent<DataHandler>();
        Unit attacker = own ? own.unit : null;
        if (!victim || victim == attacker || !victim.data || victim.data.Dead || (attacker && attacker.Team == victim.Team)) return;
        if (victim.data.allRigs && System.Array.IndexOf(victim.data.allRigs.AllRigs, rig) < 0) return;
        lastHit = Time.time;
        Vector3 dir = rig.position - transform.position;
        dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : transform.forward;
        if (victim.data.healthHandler) victim.data.healthHandler.TakeDamage(damage, dir, attacker, DamageType.Normal);
        Rigidbody push = victim.data.mainRig;
        float mass = 0f;
        if (victim.data.allRigs) foreach (Rigidbody r in victim.data.allRigs.AllRigs) if (r) mass += r.mass;
        if (push && !push.isKinematic) push.AddForce(dir * onImpactForce / Mathf.Max(1f, mass), ForceMode.VelocityChange);
        dealDamage?.Invoke(collision, damage, dir);
    }
}

public class CollisionSound : MonoBehaviour { }

// A throw: a copy of the projectile leaves a little ahead of the hand with the shooter's team, on the arc that brings it
// to the target at a fixed flat speed.
public class RangeWeapon : Weapon
{
    public GameObject ObjectToSpawn;
    public float speed = 20f;

    public override bool Attack(Vector3 position, Rigidbody targetRig, Vector3 forcedDirection)
    {
        if (!ObjectToSpawn || !targetRig || !isActiveAndEnabled) return false;
        Vector3 flat = targetRig.position - transform.position;
        flat.y = 0f;
        Vector3 from = transform.position + flat.normalized * 0.6f;
        GameObject shot = Instantiate(ObjectToSpawn, from, Quaternion.LookRotation(flat.normalized));
        TeamHolder th = shot.AddComponent<TeamHolder>();
        th.team = connectedData.team;
        th.spawner = connectedData.unit;
        MoveTransform mt = shot.GetComponent<MoveTransform>();
        Vector3 to = targetRig.position - from;
        float t = Mathf.Max(0.1f, new Vector3(to.x, 0f, to.z).magnitude / speed);
        to += targetRig.velocity * t;
        mt.velocity = new Vector3(to.x / t, (to.y + 0.5f * mt.gravity * t * t) / t, to.z / t);
        return true;
    }
}

// A projectile's flight: gravity, drag and the hit along its path.
public class MoveTransform : MonoBehaviour
{
    public Vector3 velocity;
    public Vector3 selfImpulse;
    public float drag, gravity = 9.81f;
    public bool useYDrag;
    float velMultiplier = 1f;

    void Start() { InitializeVelocity(velocity + transform.TransformDirection(selfImpulse)); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeVelocity(Vector3 force) { velocity = force; }

    void Update()
    {
        float dt = Time.deltaTime;
        velocity += Vector3.down * gravity * dt;
        velocity.x -= velocity.x * drag * dt;
        velocity.z -= velocity.z * drag * dt;
        if (useYDrag) velocity.y -= velocity.y * drag * dt;
        Vector3 step = velocity * velMultiplier * dt;
        if (step.sqrMagnitude < 1e-10f) return;
        ProjectileHit ph = GetComponent<ProjectileHit>();
        if (ph && Physics.Raycast(transform.position, step.normalized, out RaycastHit hit, step.magnitude)) { transform.position = hit.point; ph.Hit(hit); return; }
        transform.position += step;
        transform.rotation = Quaternion.LookRotation(step.normalized);
    }
}

[Serializable]
public class ObjectToSpawn
{
    public GameObject objectToSpawn;
}

// Where a projectile strikes: what it spawns there and the damage to the unit it hit.
public class ProjectileHit : MonoBehaviour
{
    public float damage = 50f;
    public ObjectToSpawn[] objectsToSpawn = new ObjectToSpawn[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit(RaycastHit sentHit, float multiplier = 1f)
    {
        TeamHolder th = GetComponent<TeamHolder>();
        foreach (ObjectToSpawn s in objectsToSpawn)
        {
            if (s == null || !s.objectToSpawn) continue;
            GameObject spawned = Instantiate(s.objectToSpawn, sentHit.point, transform.rotation);
            if (!th) continue;
            TeamHolder to = spawned.AddComponent<TeamHolder>();
            to.team = th.team;
            to.spawner = th.spawner;
        }
        Unit victim = sentHit.collider ? sentHit.collider.GetComponentInParent<Unit>() : null;
        if (victim && victim.data && victim.data.healthHandler && (!th || th.team != victim.Team))
            victim.data.healthHandler.TakeDamage(damage * multiplier, transform.forward, th ? th.spawner : null, DamageType.Normal);
        Destroy(gameObject);
    }
}

// A blast: damage and push falling off with distance, except for the protected rigidbodies.
public class Explosion : MonoBehaviour
{
    public float damage = 100f, radius = 2f, force = 10f;
    public List<Rigidbody> protectedRigs = new List<Rigidbody>();

    void Start() { Explode(); Destroy(gameObject); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode()
    {
        var hurt = new HashSet<Unit>();
        TeamHolder th = GetComponentInParent<TeamHolder>();
        foreach (Collider c in Physics.OverlapSphere(transform.position, radius))
        {
            Rigidbody r = c ? c.attachedRigidbody : null;
            if (!r || protectedRigs.Contains(r)) continue;
            Vector3 dir = r.position - transform.position;
            float fall = Mathf.Clamp01(1f - dir.magnitude / radius);
            dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
            if (!r.isKinematic) r.AddForce(dir * force * fall, ForceMode.VelocityChange);
            Unit u = r.GetComponentInParent<Unit>();
            if (u && u.data && u.data.healthHandler && (!th || th.team != u.Team) && hurt.Add(u))
                u.data.healthHandler.TakeDamage(damage * fall, dir, th ? th.spawner : null, DamageType.Explosion);
        }
    }
}
