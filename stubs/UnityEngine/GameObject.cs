// Stand-in for UnityEngine.GameObject (the engine is not available here): a named, tagged, layered
// object holding its components (a Transform first), its active flag and its scene.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	public enum PrimitiveType { Sphere, Capsule, Cube }

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal Transform transformRef;
		internal int sceneHandle = SceneManager.ActiveHandle;
		bool activeFlag = true;

		public GameObject() : this("New Game Object") { }
		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			transformRef = new Transform();
			Attach(transformRef);
			foreach (Type t in components) AddComponent(t);
		}

		public Transform transform => transformRef;
		public GameObject gameObject => this;
		public int layer { get; set; }
		public string tag { get; set; } = "Untagged";
		public bool CompareTag(string tag) => this.tag == tag;
		public Scene scene => new Scene(transformRef.root.gameObject.sceneHandle);

		public bool activeSelf => activeFlag;
		public bool activeInHierarchy => activeFlag && !destroyed && (transformRef.parent == null || transformRef.parent.gameObject.activeInHierarchy);

		public void SetActive(bool value)
		{
			if (activeFlag == value) return;
			activeFlag = value;
			Refresh(this);
		}

		// Runs the lifecycle messages the hierarchy under go is owed after a change of its active state.
		internal static void Refresh(GameObject go)
		{
			foreach (Component c in go.components.ToArray())
				if (c is MonoBehaviour mb) mb.Refresh();
			foreach (Transform child in go.transformRef.children.ToArray())
				Refresh(child.gameObject);
		}

		void Attach(Component c)
		{
			c.go = this;
			if (c is Transform) components.Insert(0, c); // the transform is always the first component
			else components.Add(c);
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component AddComponent(Type componentType)
		{
			var c = (Component)Activator.CreateInstance(componentType, true);
			if (c is Transform t)
			{
				// A RectTransform takes the plain Transform's place, keeping its place in the hierarchy.
				Transform old = transformRef;
				components.Remove(old);
				old.destroyed = true;
				All.Remove(old);
				t.TakeOver(old);
				transformRef = t;
			}
			Attach(c);
			// A particle system brings its renderer along, as in the engine.
			if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponent<ParticleSystemRenderer>();
			if (c is MonoBehaviour mb) mb.Refresh();
			return c;
		}

		public static GameObject CreatePrimitive(PrimitiveType type)
		{
			var go = new GameObject(type.ToString());
			go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
			go.AddComponent<MeshRenderer>();
			switch (type)
			{
				case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
				case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
				default: go.AddComponent<BoxCollider>(); break;
			}
			return go;
		}

		// --- look-ups ---
		static bool Usable(Component c) => !c.destroyed;

		public T GetComponent<T>() => components.Where(Usable).OfType<T>().FirstOrDefault();
		public Component GetComponent(Type type) => components.FirstOrDefault(c => Usable(c) && type.IsInstanceOfType(c));
		public bool TryGetComponent<T>(out T component)
		{
			component = GetComponent<T>();
			return component != null;
		}
		public T[] GetComponents<T>() => components.Where(Usable).OfType<T>().ToArray();

		// This object and its descendants, depth first (inactive ones only when asked for).
		IEnumerable<GameObject> Descendants(bool includeInactive)
		{
			if (!includeInactive && !activeInHierarchy) yield break;
			yield return this;
			foreach (Transform child in transformRef.children.ToArray())
				foreach (GameObject g in child.gameObject.Descendants(includeInactive))
					yield return g;
		}

		IEnumerable<GameObject> Ancestors(bool includeInactive)
		{
			for (Transform t = transformRef; t != null; t = t.parent)
				if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
		}

		public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
		public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
		public Component GetComponentInChildren(Type type, bool includeInactive)
			=> Descendants(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
		public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
		public T[] GetComponentsInChildren<T>(bool includeInactive) => Descendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
		public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
		{
			result.Clear();
			result.AddRange(GetComponentsInChildren<T>(includeInactive));
		}
		public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
		public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
		public T[] GetComponentsInParent<T>(bool includeInactive = false) => Ancestors(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();

		// --- destruction and copying ---
		internal override void DestroyNow()
		{
			if (destroyed) return;
			foreach (Transform child in transformRef.children.ToArray())
				child.gameObject.DestroyNow();
			// Scripts see OnDisable (while the object still reads as active) before anything goes.
			foreach (Component c in components.ToArray())
				if (c is MonoBehaviour mb) mb.SetLive(false, true);
			foreach (Component c in components.ToArray())
				if (!(c is Transform)) c.DestroyNow();
			transformRef.SetParentQuiet(null, true);
			transformRef.destroyed = true;
			All.Remove(transformRef);
			base.DestroyNow();
		}

		// Builds an inert copy of source's hierarchy (no messages yet); map gets every original→copy pair.
		internal static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
		{
			var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag };
			copy.activeFlag = source.activeFlag;
			map[source] = copy;
			foreach (Component c in source.components)
			{
				if (c.destroyed) continue;
				Component cc;
				if (c is Transform t)
				{
					if (t.GetType() != typeof(Transform))
					{
						cc = (Component)Activator.CreateInstance(t.GetType(), true);
						((Transform)cc).TakeOver(copy.transformRef);
						copy.components.Remove(copy.transformRef);
						All.Remove(copy.transformRef);
						copy.transformRef = (Transform)cc;
						copy.Attach(cc);
					}
					cc = copy.transformRef;
					((Transform)cc).CopyLocal(t);
				}
				else
				{
					cc = (Component)Activator.CreateInstance(c.GetType(), true);
					copy.Attach(cc);
				}
				map[c] = cc;
			}
			foreach (Transform child in source.transformRef.children)
			{
				GameObject childCopy = CloneHierarchy(child.gameObject, map);
				childCopy.transformRef.SetParentQuiet(copy.transformRef, false);
			}
			return copy;
		}
	}
}
