// Stand-in for UnityEngine.Object (the engine is not available here): identity, names, the live-object
// registry behind the Find* calls, Instantiate (copies a GameObject hierarchy), Destroy and the
// "destroyed object equals null" comparison the code relies on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
	public enum FindObjectsInactive { Exclude, Include }
	public enum FindObjectsSortMode { None }

	public class Object
	{
		// Every live object, in creation order (the Find* calls and Reset walk it).
		internal static readonly List<Object> All = new List<Object>();
		static int nextId;

		int id;
		string objectName = "";
		internal bool destroyed;

		public HideFlags hideFlags { get; set; }

		public Object()
		{
			id = -(++nextId) * 2;
			All.Add(this);
		}

		public virtual string name { get => objectName; set => objectName = value; }
		public int GetInstanceID() => id;
		public override int GetHashCode() => id;
		public override string ToString() => name + " (" + GetType().FullName + ")";

		static bool IsNull(Object o) => o is null || o.destroyed;

		public static bool operator ==(Object a, Object b)
		{
			bool an = IsNull(a), bn = IsNull(b);
			if (an || bn) return an && bn;
			return ReferenceEquals(a, b);
		}
		public static bool operator !=(Object a, Object b) => !(a == b);
		public static implicit operator bool(Object o) => !IsNull(o);

		public override bool Equals(object other)
		{
			if (other != null && !(other is Object)) return false;
			return this == (other as Object);
		}

		// --- destruction ---
		public static void Destroy(Object obj) => Destroy(obj, 0f);
		public static void Destroy(Object obj, float t)
		{
			if (IsNull(obj)) return;
			EngineLoop.pendingDestroys.Add((obj, Time.time + t));
		}

		public static void DestroyImmediate(Object obj)
		{
			if (IsNull(obj)) return;
			obj.DestroyNow();
		}

		// Overridden by GameObject and Component to run OnDisable/OnDestroy and unhook from the hierarchy.
		internal virtual void DestroyNow()
		{
			destroyed = true;
			All.Remove(this);
		}

		public static void DontDestroyOnLoad(Object target)
		{
			GameObject go = target as GameObject ?? (target as Component)?.gameObject;
			if (go != null) go.transform.root.gameObject.sceneHandle = SceneManagement.SceneManager.DontDestroyHandle;
		}

		// --- finding ---
		static bool IsActive(Object o) => o switch
		{
			GameObject go => go.activeInHierarchy,
			Component c => c.gameObject != null && c.gameObject.activeInHierarchy,
			_ => true
		};

		// The Find* calls skip objects flagged DontSave, as the engine's do.
		static IEnumerable<T> Live<T>(bool includeInactive) where T : Object
		{
			foreach (Object o in All.ToArray())
				if (o is T t && !o.destroyed && (includeInactive || IsActive(o)) && (o.hideFlags & HideFlags.DontSave) != HideFlags.DontSave)
					yield return t;
		}

		public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Live<T>(false).ToArray();
		public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
			=> Live<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
		public static T FindFirstObjectByType<T>() where T : Object => Live<T>(false).FirstOrDefault();
		public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
			=> Live<T>(findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();

		// --- instantiation ---
		public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null, null);
		public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, null, null);
		public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
			=> (T)CloneObject(original, parent, instantiateInWorldSpace, null, null);
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
			=> (T)CloneObject(original, null, true, position, rotation);
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
			=> (T)CloneObject(original, parent, true, position, rotation);

		static Object CloneObject(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
		{
			if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
			GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
			if (sourceGo == null)
			{
				// Assets (materials, meshes, scriptable objects…): a member-wise copy with its own identity.
				Object copy = (Object)CopyObjectMethod.Invoke(original, null);
				copy.id = -(++nextId) * 2;
				copy.destroyed = false;
				CopyFields(original, copy, new Dictionary<Object, Object>()); // its own arrays and lists
				copy.name = original.name + "(Clone)";
				All.Add(copy);
				return copy;
			}

			var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
			GameObject clone = GameObject.CloneHierarchy(sourceGo, map);
			clone.name = sourceGo.name + "(Clone)";
			Transform t = clone.transform;
			if (parent != null) t.SetParentQuiet(parent, worldStays);
			if (position.HasValue) t.position = position.Value;
			if (rotation.HasValue) t.rotation = rotation.Value;
			foreach (var pair in map) CopyFields(pair.Key, pair.Value, map);
			clone.sceneHandle = parent != null ? parent.root.gameObject.sceneHandle : SceneManagement.SceneManager.ActiveHandle;
			// Awake/OnEnable run once the whole copy is in place, as in the engine.
			GameObject.Refresh(clone);
			return map[original];
		}

		static readonly MethodInfo CopyObjectMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
		static readonly Dictionary<Type, FieldInfo[]> copyFields = new Dictionary<Type, FieldInfo[]>();

		// Copies a component's own fields (not the engine's bookkeeping ones), pointing references to objects
		// inside the copied hierarchy at their copies. Arrays and lists get fresh instances; other generic
		// collections, delegates and events keep the copy's own (the engine does not carry those over either).
		static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
		{
			if (from is Transform || from is GameObject) return;
			Type type = from.GetType();
			if (!copyFields.TryGetValue(type, out FieldInfo[] fields))
			{
				var list = new List<FieldInfo>();
				for (Type t = type; t != typeof(Object) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
					foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					{
						Type ft = f.FieldType;
						if (typeof(Delegate).IsAssignableFrom(ft) || ft == typeof(Events.UnityEvent)) continue;
						if (ft.IsGenericType && !ft.IsValueType && ft.GetGenericTypeDefinition() != typeof(List<>)) continue;
						list.Add(f);
					}
				copyFields[type] = fields = list.ToArray();
			}
			foreach (FieldInfo f in fields) f.SetValue(to, Remap(f.GetValue(from), map));
			if (from is Behaviour b) ((Behaviour)to).enabledFlag = b.enabledFlag;
		}

		static object Remap(object value, Dictionary<Object, Object> map)
		{
			switch (value)
			{
				case Object o when map.TryGetValue(o, out Object copy): return copy;
				case Array a:
					{
						Array n = (Array)a.Clone();
						if (!a.GetType().GetElementType().IsValueType)
							for (int i = 0; i < n.Length; i++) n.SetValue(Remap(n.GetValue(i), map), i);
						return n;
					}
				case IList l when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
					{
						IList n = (IList)Activator.CreateInstance(value.GetType());
						foreach (object e in l) n.Add(Remap(e, map));
						return n;
					}
				default: return value;
			}
		}
	}
}
