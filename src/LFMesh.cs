/*
 * Holds mesh geometry as raw byte arrays for vertices, normals and UVs, a list of byte arrays for
 * triangles and a sub-mesh count, each serialized under its own key. The asset is treated as
 * metadata, and the bytes are neither encoded nor decoded here.
 */
using System;
using System.Collections.Generic;
using MessagePack;

namespace LightningEngine {

	/// <summary> メッシュアセットクラス </summary>
	[Serializable]
	[MessagePackObject()]
	public class LFMesh : LFAsset {

		byte[] mVecrticesBytes;
		byte[] mNormalsBytes;
		byte[] mUvBytes;
		/// <summary>
		/// Starts as an empty list rather than null. It and SubMeshCount are set independently, so
		/// nothing here keeps their sizes in step.
		/// </summary>
		List<byte[]> mTrianglesBytes = new List<byte[]>();
		int mSubMeshCount;

        [Key( "vertices" )]
        public byte[] Vecrtices {
            get {
                return mVecrticesBytes;
            }
            set {
                mVecrticesBytes = value;
            }
        }
        [Key( "normals" )]
        public byte[] Normals {
            get {
                return mNormalsBytes;
            }
            set {
                mNormalsBytes = value;
            }
        }
        [Key( "uv" )]
        public byte[] Uv {
            get {
                return mUvBytes;
            }
            set {
                mUvBytes = value;
            }
        }
        /// <summary>
        /// Key strings like this fix the stored format; changing one stops existing files from
        /// loading into the property.
        /// </summary>
        [Key( "trianlges" )]
        public List<byte[]> Triangles {
            get {
                return mTrianglesBytes;
            }
            set {
                mTrianglesBytes = value;
            }
        }

		[Key( "subMeshCount" )]
		public int SubMeshCount {
			get {
				return mSubMeshCount;
			}
			set {
				mSubMeshCount = value;
			}
		}

		public LFMesh() {
		}

		public LFMesh( Guid guid ) 
		:base( guid ) {
		}

        /// <summary> 具体クラスに実装 </summary>
        /// <returns>true:メタデータ</returns>
        public override bool IsMetaData() {
			return true;
		}

        /// <summary> 具体クラスに実装  </summary>
        /// <returns>データシリアライズファイルの拡張子</returns>
        public override string GetExtension() {
			return LIGHTNING_EXTENSION.MESH;
		}
	}
}
