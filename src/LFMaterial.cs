/*
 * Describes a material asset: shading values, shader and rendering mode, and a list of texture
 * slots. Each slot pairs a texture kind with a texture Guid and, once resolved, the texture
 * object. On load, every slot with a non-empty Guid is registered for resolution, and the texture
 * found is attached through OnSetTexture. OnSetTexture keeps a loaded-object listener on the
 * slot's texture, so the slot is re-set when that texture loads. The Set methods mark the material
 * dirty, and Write saves only when no file exists yet or when forced.
 */
using MessagePack;
using System;
using System.Collections.Generic;

namespace LightningEngine {

	/// <summary>
	/// マテリアルアセットクラス
	/// </summary>
	[Serializable]
	[MessagePackObject()]
	public class LFMaterial : LFAsset, IAnimationNotificationReceiver {

		public delegate void OnChangeProperty( LFMaterial lfMaterial );

		[IgnoreMember]
		[NonSerialized]
		public OnChangeProperty mOnChangePropertyListener;

		[Serializable]
		[MessagePackObject()]
		public class LFTexEnviroment {

			public enum TextureType {
				_MainTex,
				_MetallicGlossMap,
				_BumpMap,
				_ParallaxMap,
				_OcclusionMap,
				_EmissionMap,
				_DetailMask,
				_DetailAlbedoMap,
				_DetailNormalMap,
			};

			[Key( "texType" )]
			public TextureType m_TexType;
			[Key( "texId" )]
			public Guid m_TexId = Guid.Empty;
			[NonSerialized]
			[IgnoreMember]
			public LFTexture m_TexItem = null;

			public LFTexEnviroment() {
			}

			public LFTexEnviroment( TextureType tex_type ) {
				m_TexType = tex_type;
			}

			/// <summary>
			/// Shallow copy: the clone refers to the same texture object as the source.
			/// </summary>
			public LFTexEnviroment Clone() {
				var copy = new LFTexEnviroment();
				copy.m_TexType = this.m_TexType;
				copy.m_TexId = this.m_TexId;
				copy.m_TexItem = this.m_TexItem;
				return copy;
			}
		};

		[Serializable]
		public enum ShaderType {
			Standard,       // デフォルト
			BillBoard,      // 常にカメラを向く
			Water,          // 揺れるシェーダー
		}

		[Serializable]
		public enum RenderingMode {
			Opaque,
			Cutout,
			Fade,   // Transparent + Alpha
			Transparent,
		}
        
		[Key( "metalic" )]
		public float m_Metalic = 0.0f;
		[Key( "glossiness" )]
		public float m_Glossiness = 0.0f;
		[NonSerialized]
		private float m_SmoothnessTextureChannel = 0.0f;
		[Key( "mainColor" )]
		public LFColor m_Color = LFColor.white;
		[Key( "tiling" )]
		public LFVector2 m_Tiling = LFVector2.one;
		[Key( "offset" )]
		public LFVector2 m_Offset = LFVector2.zero;
		[NonSerialized]
		private float m_Cutoff = 0.5f;
		[NonSerialized]
		private float m_Reflaction;
		ShaderType m_ShaderType = ShaderType.Standard;
		RenderingMode m_RenderingMode = RenderingMode.Opaque;

		List<LFTexEnviroment> m_TexEnv = new List<LFTexEnviroment>();

		[Key( "shader" )]
		public ShaderType Shader {
			get {
				return m_ShaderType;
			}
			set {
				m_ShaderType = value;
			}
		}

		[Key( "renderingMode" )]
		public RenderingMode Mode {
			get {
				return m_RenderingMode;
			}
			set {
				m_RenderingMode = value;
			}
		}

		[Key( "texEnv" )]
		public List<LFTexEnviroment> TexEnviroment {
			get {
				return m_TexEnv;
			}
			set {
				m_TexEnv = value;
				// Assigning the list, even to itself, runs the slot pass on every entry that
				// already has a texture.
				initTextEnvironment();
			}
		}

		[Key( "cutoff" )]
		public float Cutoff {
			get {
				return m_Cutoff;
			}
			set {
				m_Cutoff = value;
			}
		}

		[Key( "SmoothnessTextureChannel" )]
		public float SmoothnessTextureChannel {
			get {
				return m_SmoothnessTextureChannel;
			}
			set {
				m_SmoothnessTextureChannel = value;
			}
		}

		public LFMaterial() {
		}

		public LFMaterial( Guid guid )
		: base( guid ) {
		}


		public LFMaterial( string relativeDirName, string fileName )
		: base( relativeDirName, fileName ) {
		}

		protected override void OnDeserializePostProcess(bool overwrite) {
			base.OnDeserializePostProcess(overwrite);
			initTextEnvironment();
		}

		/// <summary>
		/// Only slots with a texture are passed on, so no entry is removed during this loop. Old
		/// and new texture are the same object, so each call only rewrites m_TexId from the
		/// texture's current Guid and leaves the listeners alone.
		/// </summary>
		private void initTextEnvironment() {
			ClearUnityTexture();
			if( m_TexEnv != null ) {
				for( int i = 0; i < m_TexEnv.Count; ++i ) {
					if( m_TexEnv[ i ].m_TexItem != null ) {
						OnSetTexture( m_TexEnv[ i ], m_TexEnv[ i ].m_TexItem );
					}
				}
			}
		}

		protected override void OnRefleshReffernceGuid() {
			base.OnRefleshReffernceGuid();
			// Self-assignment runs the setter, so every slot's stored Guid is refreshed from its
			// texture.
			TexEnviroment = TexEnviroment;
		}

		protected override void OnFindGuidDeserializer(List<GuidDeserializer> deserializers) {
			base.OnFindGuidDeserializer( deserializers );

			if( m_TexEnv == null ) {
				return;
			}

			for( int i = 0; i < m_TexEnv.Count; ++i ) {
				// Each slot with a Guid gets a resolver whose callback is setTexture with that
				// slot as its only argument, so the texture found for the Guid lands in that exact
				// slot.
				if( !Guid.Empty.Equals( m_TexEnv[ i ].m_TexId ) ) {
					deserializers.Add(
						new GuidDeserializer(
							m_TexEnv[ i ].m_TexId,
							new GuidSetter( setTexture, new System.Object[] {
								m_TexEnv[ i ],
							} )
						)
					);
				}
			}
		}

		protected override void OnGetAllItem( HashSet<LFObject> allItems ) {
			base.OnGetAllItem( allItems );

			if( m_TexEnv == null ) {
				return;
			}

			for( int i = 0; i < m_TexEnv.Count; ++i ) {
				if( m_TexEnv[ i ].m_TexItem != null ) {
					m_TexEnv[ i ].m_TexItem.GetAllItem( allItems );
				}
			}
		}

		/// <summary>テクスチャ-を設定</summary>
		/// <param name="type">設定する対象のテクスチャを示す名称</param>
		/// <param name="tex_item">設定するテクスチャオブジェクト</param>
		public void SetTexture( LFTexEnviroment.TextureType type, LFTexture tex_item ) {
			// Finds the slot for the kind or appends a new one; passing a null texture then
			// removes that slot.
			this.Dirty = true;
			var tex_env = getTexEnv( type );
			OnSetTexture( tex_env, tex_item );
		}

		public LFTexture GetTexture( LFTexEnviroment.TextureType type ) {
			var texEnv = this.findTexEnv( type );
			if( texEnv != null ) {
				return texEnv.m_TexItem;
			}
			return null;
		}

		protected void ClearUnityTexture() {
		}

		void onLoadedTexture(LFObject lfObject ) {
			LFTexture texture = lfObject as LFTexture;
			if( texture != null ) {
				// Runs when a texture this material listens to has loaded, re-setting every slot
				// that holds it. The texture is non-null, so the list is not changed during the
				// foreach.
				foreach( var tex_env in this.m_TexEnv ) {
					if( tex_env.m_TexItem == texture ) {
						OnSetTexture( tex_env, texture );
					}
				}
			}
		}

		protected void OnSetTexture( LFTexEnviroment texEnviroment, LFTexture lfTex ) {
			// A null texture drops the slot instead of emptying it.
			if( lfTex == null ) {
				m_TexEnv.Remove( texEnviroment );
				return;
			}

			var oldTexItem = texEnviroment.m_TexItem;

			// A replaced texture loses the listener and a new texture gains one. Setting the same
			// texture again registers nothing, so repeated calls do not add it twice.
			if( oldTexItem != null && oldTexItem != lfTex ) {
				oldTexItem.RemoveLoadedObjectListener( onLoadedTexture );
			}

			// メソッドを呼ぶと、アセットファイルに書き込まれるので、フィールドを直接設定する
			texEnviroment.m_TexId = lfTex.Guid;
			texEnviroment.m_TexItem = lfTex;

			if( oldTexItem != lfTex ) {
				lfTex.AddLoadedObjectListener( onLoadedTexture );
			}
		}

		protected override void OnCopy( LFObject dst ) {
			base.OnCopy( dst );
			LFMaterial copy = (LFMaterial)dst;
			copy.m_Color = this.m_Color;
			copy.m_Tiling = this.m_Tiling;
			copy.m_Offset = this.m_Offset;
			copy.m_Metalic = this.m_Metalic;
			copy.m_Glossiness = this.m_Glossiness;
			copy.m_ShaderType = this.m_ShaderType;
			copy.m_RenderingMode = this.m_RenderingMode;
			copy.m_Cutoff = this.m_Cutoff;
			// Slots are cloned and appended to the copy's list, while the texture objects stay
			// shared by both materials.
			for( int i = 0; i < m_TexEnv.Count; ++i ) {
				copy.m_TexEnv.Add( this.m_TexEnv[ i ].Clone() );
			}
		}

        protected override string GetInherentFolderName() {
            return "Materials";
        }

        /// <summary>
        /// メタ情報か＝アセットフォルダに出力されず、プロジェクトファイルに出力されるアセットであるか
        /// </summary>
        /// <returns>メタ情報か</returns>
        public override bool IsMetaData() {
            return false;
        }

        /// <summary> 具体クラスに実装  </summary>
        /// <returns>データシリアライズファイルの拡張子</returns>
        public override string GetExtension() {
            return LIGHTNING_EXTENSION.MATERIAL;
        }

        public override void Write( bool force = false ) {
            // An existing file is left as it is unless force is true; the base Write always
            // receives false.
            if( System.IO.File.Exists( this.GetAbsolutePath() ) == false || force ) {
                base.Write( false );
            }
        }

        #region ShaderType

        public void SetShaderType( ShaderType shaderType ) {
            m_ShaderType = shaderType;
            this.Dirty = true;
        }

        #endregion
        #region RenderingMode

        public void SetRenderingMode( RenderingMode mode ) {
			m_RenderingMode = mode;
            this.Dirty = true;
        }

        #endregion

        #region Cutoff

        public void SetCutoff( float value ) {
			m_Cutoff = value;
            this.Dirty = true;
        }

        #endregion

        #region Color

        public void SetColor( LFColor color ) {
			m_Color = color;
            this.Dirty = true;
			// Alpha other than 1 turns Opaque into Transparent, and alpha of exactly 1 turns
			// Transparent back into Opaque; Cutout and Fade stay as they are. For example, alpha
			// 0.5 on an Opaque material selects Transparent.
			if( m_Color.a != 1.0f ) {
				if( this.Mode == RenderingMode.Opaque ) {
					this.Mode = RenderingMode.Transparent;
				}
			}else {
				if( this.Mode == RenderingMode.Transparent ) {
					this.Mode = RenderingMode.Opaque;
				}
			}
        }

        #endregion
		#region Tiling

		public void SetTiling( LFVector2 tiling ) {
			m_Tiling  = tiling;
			this.Dirty = true;
		}

        #endregion

        #region Offset

        public void SetOffset( LFVector2 offset ) {
			m_Offset = offset;
            this.Dirty = true;
        }

        #endregion

        #region Texture

        void setTexture( LFObject tex_item, object[] args ) {
            // Callback for the resolver registered in OnFindGuidDeserializer: args[0] is the slot
            // captured there, and a null tex_item reaches OnSetTexture as null and removes that
            // slot.
            LFTexEnviroment tex_env = (LFTexEnviroment)args[ 0 ];
            OnSetTexture( tex_env, (LFTexture)tex_item );
        }

        LFTexEnviroment getTexEnv( LFTexEnviroment.TextureType type ) {
            var texEnv = this.findTexEnv( type );
            if( texEnv == null ) {
                texEnv = new LFTexEnviroment( type );
                m_TexEnv.Add( texEnv );
            }
            return texEnv;
        }

        LFTexEnviroment findTexEnv( LFTexEnviroment.TextureType type ) {
            // Returns the first slot of the kind, or null when there is none or the list is null.
            if( m_TexEnv == null ) {
                return null;
            }
            LFTexEnviroment result = null;
            for( int i = 0; i < m_TexEnv.Count; ++i ) {
                if( m_TexEnv[ i ].m_TexType == type ) {
                    result = m_TexEnv[ i ];
                    break;
                }
            }
            return result;
        }

        #endregion
    }
}
