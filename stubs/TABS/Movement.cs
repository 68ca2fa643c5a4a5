// Stand-in for the game's unit locomotion: MovementHandler (walks to the nearest enemy), RotationHandler (turns to
// it), Balance (keeps the body standing), GravityHandler (the unit's gravity) and HoldingHandler.
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameState;
using UnityEngine;

public class MovementHandler : MonoBehaviour
{
    public float multiplier = 1f;
    public float speed = 3f;
    public float acceleration = 20f;
    [SerializeField] DataHandler data;

    void Awake() { if (!data) data = GetComponentInParent<DataHandler>(); }

    // Picks the nearest living enemy as the target and walks the main rig towards it until a weapon reaches.
    void FixedUpdate()
    {
        if (!data || data.Dead || !data.mainRig || !GameStateManager.InBattle) return;
        TeamSystem ts = Unity.Entities.World.Active?.GetExistingManager<TeamSystem>();
        Unit target = ts != null ? ts.NearestEnemy(data.unit, data.mainRig.position) : null;
        data.targetData = target ? target.data : null;
        data.targetMainRig = target ? target.data.mainRig : null;
        Rigidbody rig = data.mainRig;
        if (rig.isKinematic || data.fallTime > 0f) return;
        Vector3 to = target ? data.targetMainRig.position - rig.position : Vector3.zero;
        to.y = 0f;
        float reach = data.weaponHandler ? data.weaponHandler.Reach : 1.5f;
        float bp = data.unit && data.unit.unitBlueprint ? data.unit.unitBlueprint.movementSpeedMuiltiplier : 1f;
        Vector3 want = target && to.magnitude > reach * 0.8f ? to.normalized * speed * bp * multiplier : Vector3.zero;
        Vector3 v = rig.velocity;
        float step = acceleration * Time.fixedDeltaTime;
        v.x = Mathf.MoveTowards(v.x, want.x, step);
        v.z = Mathf.MoveTowards(v.z, want.z, step);
        rig.velocity = v;
        data.lastPos = rig.position;
    }
}

// Turns the body (yaw only) towards the target at the blueprint's turn speed.
public class RotationHandler : MonoBehaviour
{
    [SerializeField] DataHandler data;

    void Awake() { if (!data) data = GetComponentInParent<DataHandler>(); }

    void FixedUpdate()
    {
        if (!data || data.Dead || !data.mainRig || !data.targetMainRig || data.fallTime > 0f) return;
        Vector3 to = data.targetMainRig.position - data.mainRig.position;
        to.y = 0f;
        if (to.sqrMagnitude < 1e-4f) return;
        float turn = (data.unit && data.unit.unitBlueprint ? data.unit.unitBlueprint.turnSpeed : 200f) * Time.fixedDeltaTime;
        data.mainRig.rotation = Quaternion.RotateTowards(data.mainRig.rotation, Quaternion.LookRotation(to.normalized, Vector3.up), turn);
    }
}

// Holds the hip at standing height and upright while the unit has control; a throw upwards starts a fall.
public class Balance : MonoBehaviour
{
    public float forceMultiplier = 1f;
    public float standHeight = 1.05f;
    [SerializeField] DataHandler data;

    void Awake() { if (!data) data = GetComponentInParent<DataHandler>(); }

    void FixedUpdate()
    {
        if (!data || !data.mainRig) return;
        float dt = Time.fixedDeltaTime;
        Rigidbody rig = data.mainRig;
        float ground = Physics.Raycast(rig.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 100f, 1 << 9) ? hit.point.y : 0f;
        float h = rig.position.y - ground;
        float stand = standHeight * transform.lossyScale.y;
        data.isGrounded = h < stand + 0.25f;
        if (data.cantFallForSeconds > 0f) data.cantFallForSeconds -= dt;
        if (data.fallTime > 0f) data.fallTime -= dt;
        if (data.Dead || data.fallTime > 0f || rig.isKinematic) return;
        if (data.canFall && data.cantFallForSeconds <= 0f && rig.velocity.y > 2.5f) { data.fallTime = 0.6f; return; }
        float k = Mathf.Clamp01(50f * forceMultiplier * data.ragdollControl * dt);
        Vector3 v = rig.velocity;
        v.y = Mathf.Lerp(v.y, Mathf.Min((stand - h) * 8f, 2f), k);
        rig.velocity = v;
        Vector3 f = rig.rotation * Vector3.forward;
        f.y = 0f;
        if (f.sqrMagnitude > 1e-4f) rig.rotation = Quaternion.Slerp(rig.rotation, Quaternion.LookRotation(f.normalized, Vector3.up), k);
        rig.angularVelocity = Vector3.Lerp(rig.angularVelocity, Vector3.zero, k);
    }
}

// The unit's own gravity on its moving rigidbodies (their built-in gravity is off); switched off to float a unit.
public class GravityHandler : MonoBehaviour
{
    public float gravityMultiplier = 1f;
    [SerializeField] DataHandler data;

    void Awake() { if (!data) data = GetComponentInParent<DataHandler>(); }

    void FixedUpdate()
    {
        if (!data || !data.allRigs) return;
        foreach (Rigidbody r in data.allRigs.AllRigs)
            if (r && !r.isKinematic) r.AddForce(Physics.gravity * gravityMultiplier, ForceMode.Acceleration);
    }
}

// Keeps the weapons in the hands; in this stand-in the weapons are children of the hands, so it has no work.
public class HoldingHandler : MonoBehaviour { }
