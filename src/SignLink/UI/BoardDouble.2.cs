/*
 * Shows a standalone mesh copy of the target board at the pending pose, while the real board
 * renderers are hidden. These are the renderers of the target, or of every sign in the stack,
 * excluding the text subtree. Follow runs each update. It rebuilds and rehides only when the stack
 * changes or the copy is gone; otherwise it just moves the copy. End re-enables exactly the
 * renderers it disabled and destroys the copy, and it runs whenever the held and chosen poses
 * match.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SignLink.UI
{
/// Another board with the new look, where the preview cannot show it.
internal sealed class BoardDouble
{
	List<Sign> hiddenFor;
	GameObject copy;
	readonly List<Renderer> hidden = new List<Renderer>();

	public void Follow(Session s, bool busy)
	{
		// While busy, the copy and hidden renderers stay as they are.
		if (busy) return;
		var o = s.HasTarget ? s.Target : null;
		if (!o || Change.SamePose(s.Held.Fit, s.Chosen.Fit)) { End(); return; }

		// Without a stack, only the target itself is hidden.
		var stack = s.Stack.Count > 0 ? s.Stack : new List<Sign> { o };

		if (hiddenFor == null || !Same(hiddenFor, stack) || !copy)
		{
			End();
			hiddenFor = new List<Sign>(stack);
			copy = MakeCopy(o);
			// Only renderers that were enabled are recorded, so End does not switch on ones that
			// were already off.
			foreach (var b in hiddenFor)
				foreach (var r in BoardRenderers(b))
					if (r.enabled) { r.enabled = false; hidden.Add(r); }
		}

		Vector3 pos; Quaternion rot;
		s.PendingPose(o, s.Chosen.Fit, out pos, out rot);
		copy.transform.SetPositionAndRotation(pos, rot);
	}

	public void End()
	{
		// The null check skips renderers destroyed in the meantime.
		foreach (var r in hidden) if (r) r.enabled = true;
		hidden.Clear();
		hiddenFor = null;
		if (copy) Object.Destroy(copy);
		copy = null;
	}

	static IEnumerable<Renderer> BoardRenderers(Sign o)
	{
		if (!o) yield break;
		var text = TextRoot(o);
		// Inactive children are included. Anything under the text root is left out, so the text
		// stays visible.
		foreach (var r in o.GetComponentsInChildren<Renderer>(true))
			if (!text || !r.transform.IsChildOf(text)) yield return r;
	}

	/// <summary>
	/// Walks up from the text widget to the ancestor that is a direct child of the sign. Returns
	/// null if the widget is not under the sign.
	/// </summary>
	static Transform TextRoot(Sign o)
	{
		var t = o.m_textWidget ? o.m_textWidget.transform : null;
		while (t && t.parent && t.parent != o.transform) t = t.parent;
		return t && t.parent == o.transform ? t : null;
	}

	static GameObject MakeCopy(Sign o)
	{
		var copy = new GameObject("SignLinkBoardDouble");
		var tr = o.transform;
		copy.transform.SetPositionAndRotation(tr.position, tr.rotation);
		copy.transform.localScale = tr.lossyScale;

		var lg = o.GetComponentInChildren<LODGroup>();
		var lods = lg ? lg.GetLODs() : null;
		// Holds the renderers of the most detailed LOD level. Renderers in the group but not in
		// that set are skipped, so the copy does not draw every level at once.
		var top = lods != null && lods.Length > 0 ? new HashSet<Renderer>(lods[0].renderers) : null;

		foreach (var r in BoardRenderers(o))
		{
			if (top != null && lg && r.transform.IsChildOf(lg.transform) && !top.Contains(r)) continue;
			var mf = r.GetComponent<MeshFilter>();
			if (!(r is MeshRenderer) || !mf || !mf.sharedMesh || !r.enabled || !r.gameObject.activeInHierarchy) continue;

			var piece = new GameObject(r.name);
			piece.transform.SetParent(copy.transform, false);
			// Pieces are placed relative to the sign. Their scale is divided by the sign's scale:
			// a part scale of 2 under a sign scale of 0.5 gives 4, which the root's 0.5 brings
			// back to 2.
			piece.transform.localPosition = tr.InverseTransformPoint(r.transform.position);
			piece.transform.localRotation = Quaternion.Inverse(tr.rotation) * r.transform.rotation;
			var partScale = r.transform.lossyScale;
			var signScale = tr.lossyScale;
			piece.transform.localScale = new Vector3(partScale.x / Safe(signScale.x), partScale.y / Safe(signScale.y), partScale.z / Safe(signScale.z));
			piece.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
			var mr = piece.AddComponent<MeshRenderer>();
			mr.sharedMaterials = r.sharedMaterials;
			mr.shadowCastingMode = r.shadowCastingMode;
			mr.receiveShadows = r.receiveShadows;
		}
		return copy;
	}

	/// <summary>
	/// Near-zero axes divide by 1 instead, so the scale never becomes infinite.
	/// </summary>
	static float Safe(float v) { return Mathf.Abs(v) < 0.000001f ? 1f : v; }

	/// <summary>
	/// Compares by position and reference, so a reordered stack counts as different.
	/// </summary>
	static bool Same(List<Sign> a, List<Sign> b)
	{
		if (a.Count != b.Count) return false;
		for (int i = 0; i < a.Count; i++) if (!ReferenceEquals(a[i], b[i])) return false;
		return true;
	}
}
}
