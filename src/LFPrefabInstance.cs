/*
 * Holds one placed prefab as data. MessagePack keys persist the source prefab Guid, the transform
 * parent Guid and the list of Modification overrides, while the root game object, the
 * source-to-instance object map and the lookup tables are runtime-only. Assigning PrefabObjects
 * rebuilds an index from each instance Guid to its instance object, so that index always matches
 * the map last assigned. OnGetAllItem extends the base object traversal with everything reachable
 * from the root instance.
 */
using System;
using MessagePack;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace LightningEngine
{
	[Serializable]
	[MessagePackObject(false)]
	public class LFPrefabInstance : LFObject
	{
		public LFPrefabInstance() {}

		/// <summary>
		/// Only the prefab's Guid is kept, not the object, and prefab must be non-null.
		/// </summary>
		public LFPrefabInstance(LFPrefab prefab) {
			m_SourcePrefab = prefab.Guid;
		}

		[Key("transformParent")]
		public Guid TransformParent
		{
			get { return m_TransformParent; }
			set { m_TransformParent = value; }
		}

		[Key("modification")]
		public List<Modification> Modification
		{
			get { return m_Modification; }
			set { m_Modification = value; }
		}

		[Key("sourcePrefab")]
		public Guid SourcePrefab
		{
			get { return m_SourcePrefab; }
			set { m_SourcePrefab = value; }
		}

		[IgnoreMember]
		public LFGameObject RootPrefabInstance
		{
			get { return m_RootPrefabInstance; }
			set { m_RootPrefabInstance = value; }
		}

		[IgnoreMember]
		public Dictionary<Guid, PrefabObject> PrefabObjects
		{
			get { return m_PrefabObjects; }
			set{
				m_PrefabObjects = value;
				// The index is cleared before refilling, so assigning null leaves it empty.
				// Dictionary.Add throws ArgumentException if two entries share an instance Guid,
				// and an entry whose m_Instance is null throws before the index is complete.
				m_PointerDic.Clear ();
				if (m_PrefabObjects != null) {
					foreach (KeyValuePair<System.Guid, PrefabObject> entry in m_PrefabObjects) {
						m_PointerDic.Add (entry.Value.m_Instance.Guid, entry.Value.m_Instance);
					}
				}
			}
		}

		protected override void OnGetAllItem (HashSet<LFObject> allItems)
		{
			// The base items are gathered first, then the root instance adds its own graph into
			// the same set; the HashSet drops objects reached twice.
			base.OnGetAllItem (allItems);
			// for referenced objects other than the parent and child of LFGameObject recursively
			if (m_RootPrefabInstance != null) {
				m_RootPrefabInstance.GetAllItem (allItems);
			}
		}

		private List<Modification> m_Modification = new List<Modification> ();

		private Guid m_TransformParent;
		private Guid m_SourcePrefab;
		/// <summary>
		/// NonSerialized keeps these fields out of binary serialization, and the matching
		/// properties carry IgnoreMember for MessagePack, so after deserializing they hold only
		/// what the initializers set.
		/// </summary>
		[NonSerialized]
		private LFGameObject m_RootPrefabInstance;
		[NonSerialized]
		private Dictionary<Guid, PrefabObject> m_PrefabObjects = new Dictionary<Guid, PrefabObject>();
		[NonSerialized]
		private Dictionary<Guid, LFObject> m_PointerDic = new Dictionary<Guid, LFObject>();
		[NonSerialized]
		private ConcurrentDictionary<Guid, Dictionary<string,SerializedProperty>> m_SourceProperties = new ConcurrentDictionary<Guid, Dictionary<string, SerializedProperty>>();

		private static Dictionary<string, string> m_IgnorePropDic = new Dictionary<string, string>
		{
			{ "ReferenceGuid", 			default(string) },
			{ "CorrespondingSourceObject", 		default(string) },

			{ "ComponentIds", 			default(string) },
			{ "LFGameObjectId", 		default(string) },

			{ "ChildGuids", 			default(string) },
			{ "ParentId", 				default(string) },
		};

		public class PrefabObject
		{
			public LFObject m_Source;
			public LFObject m_Instance;
			public Type m_SourceType;

			public PrefabObject(LFObject source, LFObject instance) {
				m_Source = source;
				m_Instance = instance;
				// The type comes from the source when there is one, otherwise from the instance;
				// if both are null, GetType throws NullReferenceException.
				m_SourceType = (source != null)? source.GetType() : instance.GetType();
			}
		};
	}
	
}
