/*
 * Holds a prefab as flat lists of all its game objects and components, plus a list of top-level
 * objects that is not serialized. After loading, null lists become empty ones, and each object and
 * component gets its own post-processing. When a second top-level object arrives, a generated root
 * object is created to parent both, so the prefab keeps a single root from then on.
 */
using System;
using System.Collections.Generic;
using MessagePack;

namespace LightningEngine {

	/// <summary>Prefabアセットクラス</summary>
	[Serializable]
	[MessagePackObject()]
	public class LFPrefab : LFAsset {

        [NonSerialized]
        private LFGameObject m_RootObject;

        /// <summary>
        /// Defaults to true and is serialized through the SyncGuid property.
        /// </summary>
        [NonSerialized]
        bool m_SyncGuid = true;

		[Key( "objects" )]
		public List<LFGameObject> Objects {
			get {
				return m_Objects;
			}
			set {
				m_Objects = value;
			}
		}

		[Key( "components" )]
		public List<LFComponent> Components {
			get {
				return m_Components;
			}
			set {
				m_Components = value;
			}
		}

		[Key( "syncGuid" )]
		public bool SyncGuid {
			get {
				return m_SyncGuid;
			}
			set {
				m_SyncGuid = value;
			}
		}

		[IgnoreMember]
		public List<LFGameObject> RootObjects {
			get {
				return m_RootObjects;
			}
			set {
				m_RootObjects = value;
			}
		}


		// 全てのオブジェクト
        [NonSerialized]
		List<LFGameObject> m_Objects = new List<LFGameObject>();

        // 全てのコンポーネント
        [NonSerialized]
		List<LFComponent> m_Components = new List<LFComponent>();

		// 最上位のオブジェクト
        [NonSerialized]
		List<LFGameObject> m_RootObjects = new List<LFGameObject>();

		public LFPrefab() {
		}

		public LFPrefab( string relative_dir_name, string file_name ) 
		:base( relative_dir_name, file_name ) {
		}

        /// <summary> 具体クラスに実装  </summary>
        /// <returns>データシリアライズファイルの拡張子</returns>
        public override string GetExtension() {
            return LIGHTNING_EXTENSION.PREFB;
        }

        protected override void OnDeserializePostProcess(bool overwrite) {

			base.OnDeserializePostProcess(overwrite);

			if( m_RootObjects == null ) {
				m_RootObjects = new List<LFGameObject>();
			}else {
				foreach( var obj in m_RootObjects ) {
					// Every nested post-process receives false, whatever overwrite value this call
					// received.
					obj.DeserializePostProcess( false );
				}
			}

			if( m_Components == null ) {
				m_Components = new List<LFComponent>();
			}else {
				for( int i = 0; i < m_Components.Count; ++i ) {
					m_Components[ i ].DeserializePostProcess( false );
				}
			}

			if( m_Objects == null ) {
				m_Objects = new List<LFGameObject>();
			}else {
				for( int i = 0; i < m_Objects.Count; ++i ) {
					m_Objects[ i ].DeserializePostProcess( false );
				}
			}
		}

		public List<T> FindComponents<T>() where T:LFComponent {
			List<T> components = new List<T>();
			this.OnFindComponents<T>( components );
			return components;
		}

		public List<LFGameObject> FindObjects() {
			List<LFGameObject> obj = new List<LFGameObject>();
			OnFindObjects( obj );
			return obj;
		}

		protected virtual void OnFindObjects( List<LFGameObject> objects ) {
			// Relies on m_Objects being non-null, which the post-process ensures after loading.
			// The caller gets a new list holding the same object instances.
			for( int i = 0; i < m_Objects.Count; ++i ) {
				objects.Add( m_Objects[ i ] );
			}
		}

		protected virtual void OnFindComponents<T>( List<T> components ) where T:LFComponent {
			if( m_Components == null ) {
				return;
			}
			for( int i = 0; i < m_Components.Count; ++i ) {
				// The as cast keeps components of type T or its subclasses and skips the rest.
				T component = m_Components[ i ] as T;
				if( component != null ) {
					components.Add( component );
				}
			}
		}

        public virtual void addRootObjectItem( LFGameObject lfGameObject ) {
            // The first object becomes the only root. A second object, while no generated root
            // exists, creates that root, and later objects are attached under it.
            if( this.m_RootObjects.Count == 0 ) {
                this.m_RootObjects.Add( lfGameObject );
            }else if( this.m_RootObjects.Count == 1 && m_RootObject == null ) {
                var oldRoot = this.m_RootObjects[ 0 ];

                // 一時的にリファレンス削除
                this.m_RootObjects.Clear();


                this.m_RootObject = new LFGameObject();
                this.m_RootObject.AddComponent<LFTransform>();
                // The generated root's Guid is the prefab's Guid with its last byte raised by one,
                // wrapping 0xff to 0x00, so a given prefab always yields the same Guid; a last
                // byte of 0x7f becomes 0x80.
                byte[] bytes = this.Guid.ToByteArray();
                byte lastByte = bytes[ bytes.Length - 1 ];
                if( lastByte == 0xff ) {
                    bytes[ bytes.Length - 1 ] = 0x00;
                }else {
                    bytes[ bytes.Length - 1 ] = (byte)(lastByte + 1);
                }
                this.m_RootObject.Guid = new Guid( bytes );
                this.m_RootObject.Name = this.Name;
                this.m_RootObject.LoadObject();

                // ルアオブジェクトが複数の場合は親を追加する
                this.m_RootObjects.Add( this.m_RootObject );
                // The earlier root and the new object both become children of the generated root,
                // which is now the only entry in the root list.
                this.m_RootObject.Transform.AddChild( oldRoot.Transform, DONT_CARE, false, false );
                m_RootObject.Transform.AddChild( lfGameObject.Transform, DONT_CARE, false, false  );
            }else {
                m_RootObject.Transform.AddChild( lfGameObject.Transform, DONT_CARE, false, false  );
            }
        }
    }

}
