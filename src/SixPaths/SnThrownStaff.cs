/*
 * Flies a staff object at a unit's chest and leaves it planted for a set time. Fly builds a root
 * with a child that carries the mesh, stores the flight state and adds a trail. Update then moves
 * the staff each frame. On arrival it plants the staff, calls onHit once and starts counting the
 * stay, after which the child is broken and the object destroyed.
 */
using System;
using NR.Fx;
using UnityEngine;
using Landfall.TABS;

namespace NR.SixPaths {
	// The sage's thrown staff: flies at the target's chest with a trail; on
	// arrival it sticks into the ground at a slant, reports the hit point,
	// and shatters once its stay is over.
	public class SnThrownStaff : MonoBehaviour
	{
		public static void Fly(Mesh mesh, Material mat, Vector3 from, Unit target,
			float speed, float stay, Action<Vector3> onHit)
		{
			GameObject g = new GameObject("JJK_sn_thrown_staff");
			g.transform.position = from;
			GameObject m = new GameObject("mesh");
			m.transform.SetParent(g.transform, false);
			// Without a mesh the child stays empty, but the flight and the callback still run.
			if (mesh)
			{
				m.AddComponent<MeshFilter>().sharedMesh = mesh;
				m.AddComponent<MeshRenderer>().sharedMaterial = mat;
			}
			FxUtil.SetLayer(g);
			SnThrownStaff st = g.AddComponent<SnThrownStaff>();
			st.target = target;
			st.from = from;
			st.last = from;
			st.speed = speed;
			st.stay = stay;
			st.onHit = onHit;
			SnFx.FlightTrail(g.transform, 1f);
		}

		private Unit target;
		private Vector3 from;
		private Vector3 last;
		private float speed;
		private float stay;
		private float t;
		private bool stuck;
		private Action<Vector3> onHit;

		private void Update()
		{
			if (stuck)
			{
				t += Time.deltaTime;
				if (t >= stay)
				{
					SnFx.StaffBreak(transform.GetChild(0));
					Destroy(gameObject, 0.05f);
					enabled = false;
				}
				return;
			}
			t += Time.deltaTime;
			// If the target is lost, the staff keeps flying straight, aiming 5 ahead along its
			// path so far.
			Vector3 aim = target && target.data && target.data.mainRig
				? Combat.Chest(target)
				: last + (last - from).normalized * 5f;
			Vector3 next = Vector3.MoveTowards(transform.position, aim, speed * Time.deltaTime);
			Vector3 dir = next - transform.position;
			if (dir.sqrMagnitude > 1e-6f)
				transform.rotation = Quaternion.LookRotation(dir.normalized);
			transform.position = next;
			last = next;
			// The staff plants within 0.2 of the aim point or after 2.5 s, and t restarts to count
			// the stay.
			if ((next - aim).sqrMagnitude < 0.04f || t > 2.5f)
			{
				stuck = true;
				t = 0f;
				Vector3 axis = aim - from;
				axis.y = 0f;
				// The slant is the flat flight direction plus 1.1 downward. The root sits 0.7 back
				// up that slant from the ground point.
				Vector3 dir2 = (axis.normalized + Vector3.down * 1.1f).normalized;
				Vector3 ground = Combat.Ground(aim + Vector3.up);
				transform.rotation = Quaternion.LookRotation(dir2);
				transform.position = ground - dir2 * 0.7f;
				// An exception in the callback is only logged, so the staff still shatters later.
				try
				{
					onHit?.Invoke(aim);
				}
				catch (Exception e)
				{
					NRPlugin.Log.LogWarning("staff pin: " + e.Message);
				}
			}
		}
	}
}
