// Stand-in for UnityEngine.Transform and RectTransform (the engine is not available here): local
// position/rotation/scale kept per object, world values computed through the parent chain, and the
// parent/children hierarchy.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Local position, rotation and scale are stored per transform, and every world value is
	/// rebuilt on each read by walking the parentRef chain, one recursive step per ancestor.
	/// Reparenting moves the transform between the children lists and, when the world position
	/// stays, rewrites the local values so that world position, rotation and scale are kept.
	/// SetParent also calls GameObject.Refresh when the active-in-hierarchy state flips.
	/// RectTransform adds anchors, pivot and size, and sizes its rect from the parent's rect.
	/// </summary>
	public enum Space { World, Self }

	public class Transform : Component, IEnumerable
	{
		internal Transform parentRef;
		internal readonly List<Transform> children = new List<Transform>();
		Vector3 localPos = Vector3.zero;
		Quaternion localRot = Quaternion.identity;
		Vector3 localScl = Vector3.one;

		public Vector3 localPosition { get => localPos; set => localPos = value; }
		public Quaternion localRotation { get => localRot; set => localRot = value; }
		public Vector3 localScale { get => localScl; set => localScl = value; }
		public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRot = Quaternion.Euler(value); }

		public Vector3 position
		{
			get => parentRef == null ? localPos : parentRef.TransformPoint(localPos);
			set => localPos = parentRef == null ? value : parentRef.InverseTransformPoint(value);
		}
		public Quaternion rotation
		{
			get => parentRef == null ? localRot : parentRef.rotation * localRot;
			set => localRot = parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * value;
		}
		public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
		public Vector3 lossyScale => parentRef == null ? localScl : Vector3.Scale(parentRef.lossyScale, localScl);

		public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
		public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
		public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

		public Matrix4x4 localToWorldMatrix
		{
			get
			{
				Matrix4x4 local = Matrix4x4.TRS(localPos, localRot, localScl);
				return parentRef == null ? local : parentRef.localToWorldMatrix * local;
			}
		}
		public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

		public Vector3 TransformPoint(Vector3 point)
		{
			Vector3 p = localPos + localRot * Vector3.Scale(localScl, point);
			return parentRef == null ? p : parentRef.TransformPoint(p);
		}
		public Vector3 InverseTransformPoint(Vector3 point)
		{
			Vector3 p = parentRef == null ? point : parentRef.InverseTransformPoint(point);
			return Divide(Quaternion.Inverse(localRot) * (p - localPos), localScl);
		}
		public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
		public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
		public Vector3 TransformVector(Vector3 vector) => TransformPoint(vector) - position;
		public Vector3 InverseTransformVector(Vector3 vector) => InverseTransformPoint(vector + position);

		static Vector3 Divide(Vector3 v, Vector3 s)
			=> new Vector3(s.x == 0f ? 0f : v.x / s.x, s.y == 0f ? 0f : v.y / s.y, s.z == 0f ? 0f : v.z / s.z);

		public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
		{
			this.position = position;
			this.rotation = rotation;
		}

		public void LookAt(Vector3 worldPosition)
		{
			Vector3 dir = worldPosition - position;
			if (dir != Vector3.zero) rotation = Quaternion.LookRotation(dir, Vector3.up);
		}
		public void LookAt(Transform target) => LookAt(target.position);

		public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
		{
			if (relativeTo == Space.Self) localRotation = localRot * Quaternion.AngleAxis(angle, axis);
			else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
		}
		public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
		public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
		{
			Quaternion q = Quaternion.Euler(eulers);
			if (relativeTo == Space.Self) localRotation = localRot * q;
			else rotation = q * rotation;
		}

		// --- hierarchy ---
		public Transform parent { get => parentRef; set => SetParent(value, true); }
		public Transform root { get { Transform t = this; while (t.parentRef != null) t = t.parentRef; return t; } }
		public int childCount => children.Count;
		public Transform GetChild(int index) => children[index];
		public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

		public bool IsChildOf(Transform parent)
		{
			for (Transform t = this; t != null; t = t.parentRef)
				if (t == parent) return true;
			return false;
		}

		// A '/'-separated path of child names below this transform.
		public Transform Find(string n)
		{
			Transform t = this;
			foreach (string part in n.Split('/'))
			{
				Transform next = null;
				foreach (Transform c in t.children)
					if (c.name == part) { next = c; break; }
				if (next == null) return null;
				t = next;
			}
			return t;
		}

		public void SetParent(Transform parent) => SetParent(parent, true);
		public void SetParent(Transform parent, bool worldPositionStays)
		{
			bool wasActive = go != null && go.activeInHierarchy;
			SetParentQuiet(parent, worldPositionStays);
			if (go != null && go.activeInHierarchy != wasActive) GameObject.Refresh(go);
		}

		// Re-parents without running lifecycle messages (used while an object is being copied).
		internal void SetParentQuiet(Transform parent, bool worldPositionStays)
		{
			if (parent == parentRef) return;
			// Leaving a hierarchy keeps the scene it was in.
			if (parent == null && go != null) go.sceneHandle = root.gameObject.sceneHandle;
			Vector3 pos = position, scale = lossyScale;
			Quaternion rot = rotation;
			parentRef?.children.Remove(this);
			parentRef = parent;
			parent?.children.Add(this);
			if (!worldPositionStays) return;
			position = pos;
			rotation = rot;
			localScl = parent == null ? scale : Divide(scale, parent.lossyScale);
		}

		internal virtual void CopyLocal(Transform from)
		{
			localPos = from.localPos;
			localRot = from.localRot;
			localScl = from.localScl;
		}

		// This transform replaces old on its GameObject (a RectTransform being added).
		internal virtual void TakeOver(Transform old)
		{
			CopyLocal(old);
			if (old.parentRef != null)
			{
				int i = old.parentRef.children.IndexOf(old);
				old.parentRef.children[i] = this;
				parentRef = old.parentRef;
			}
			foreach (Transform c in old.children) { c.parentRef = this; children.Add(c); }
			old.children.Clear();
			old.parentRef = null;
		}
	}

	public sealed class RectTransform : Transform
	{
		public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
		public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
		public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
		/// <summary>
		/// This value is stored on its own here, so setting it never touches localPosition; in
		/// Unity, anchoredPosition is tied to the local position and setting one moves the other.
		/// </summary>
		public Vector2 anchoredPosition { get; set; }
		public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

		static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);

		public Vector2 offsetMin
		{
			get => anchoredPosition - Mul(sizeDelta, pivot);
			set
			{
				Vector2 d = value - offsetMin;
				sizeDelta -= d;
				anchoredPosition += Mul(d, Vector2.one - pivot);
			}
		}
		public Vector2 offsetMax
		{
			get => anchoredPosition + Mul(sizeDelta, Vector2.one - pivot);
			set
			{
				Vector2 d = value - offsetMax;
				sizeDelta += d;
				anchoredPosition += Mul(d, pivot);
			}
		}

		// Size follows the parent's rect between the anchors, plus sizeDelta; the origin sits at the pivot.
		public Rect rect
		{
			get
			{
				Vector2 parentSize = parentRef is RectTransform p ? p.rect.size : Vector2.zero;
				Vector2 size = Mul(parentSize, anchorMax - anchorMin) + sizeDelta;
				return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
			}
		}

		internal override void CopyLocal(Transform from)
		{
			base.CopyLocal(from);
			if (!(from is RectTransform r)) return;
			anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot;
			anchoredPosition = r.anchoredPosition; sizeDelta = r.sizeDelta;
		}

		public void GetWorldCorners(Vector3[] fourCornersArray)
		{
			Rect r = rect;
			fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
			fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
			fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
			fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
		}
	}
}
