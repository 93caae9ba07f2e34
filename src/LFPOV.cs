/*
 * Stores a camera viewpoint as an asset: up and forward vectors, a position, a main-view flag and
 * an orthographic size. Each is serialized under its own key, and the asset belongs in the
 * PointOfView folder.
 */
using MessagePack;
using System;

namespace LightningEngine {

	[Serializable]
	[MessagePackObject()]
	public class LFPOV : LFAsset {

		LFVector3 mUp;
		LFVector3 mForward;
		LFVector3 mPosition;
		bool mMainView;

		[NonSerialized]
		float mOrthoSize;

		[Key( "camUp" )]
		public LFVector3 Up {
			get {
				return mUp;
			}
			set {
				mUp = value;
			}
		}
		[Key( "camForward" )]
		public LFVector3 Forward {
			get {
				return mForward;
			}
			set {
				mForward = value;
			}
		}

		[Key( "camPosition" )]
		public LFVector3 Position {
			get {
				return mPosition;
			}
			set {
				mPosition = value;
			}
		}
		[Key( "camMainView" )]
		public bool MainView {
			get {
				return mMainView;
			}
			set {
				mMainView = value;
			}
		}

		[Key( "orthoSize" )]
		public float OrthoSize {
			get {
				return mOrthoSize;
			}
			set {
				mOrthoSize = value;
			}
		}

		public LFPOV() {
		}

		public LFPOV( Guid guid ) 
		:base( guid ) {
		}

		public LFPOV( string relative_path, string file_name )
		:base( relative_path, file_name ) {
		}

		protected override void OnCopy( LFObject dst ) {
			// Assumes dst is an LFPOV and copies the pose and orthographic size through the
			// properties; the main-view flag is not copied, so the copy keeps its own.
			LFPOV copy = (LFPOV)dst;
			copy.Up = Up;
			copy.Forward = Forward;
			copy.Position = Position;
			copy.OrthoSize = OrthoSize;
		}
        /// <summary> 具体クラスに実装 </summary>
        /// <returns>true:メタデータ</returns>
        public override bool IsMetaData() {
			// Returns false, so a viewpoint is handled as a regular asset rather than as metadata.
			return false;
		}

        /// <summary> 具体クラスに実装  </summary>
        /// <returns>データシリアライズファイルの拡張子</returns>
        public override string GetExtension() {
			return LIGHTNING_EXTENSION.POV;
		}

        protected override string GetInherentFolderName() {
            return "PointOfView";
        }
    }
}
