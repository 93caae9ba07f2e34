/*
 * Base for stored assets. It adds a licence setting serialized under the "licenceType" key and a
 * list of imported items kept out of serialization. It also has a hook that derived assets
 * override to report the relative file paths they depend on, which GetReferenceFilePath gathers
 * without duplicates.
 */
using System;
using System.Collections.Generic;
using MessagePack;

namespace LightningEngine {

	[Serializable]
	[MessagePackObject()]
	public class LFAsset : LFObject {

		public enum LicenceType {
			None,
			LightningOnly,
		}

		[NonSerialized]
		LicenceType m_LicenceType;

		[NonSerialized]
		List<LFObject> m_ImportedItems;

		[IgnoreMember]
		public List<LFObject> ImportedItems {
			get {
				return m_ImportedItems;
			}
			set {
				m_ImportedItems = value;
			}
		}

		[Key( "licenceType" )]
		public LicenceType Licence {
			get {
				return m_LicenceType;
			}
			set {
				m_LicenceType = value;;
			}
		}

		public LFAsset() {

		}

		public LFAsset( Guid guid ) 
		:base( guid ) {
		}

		public LFAsset( string relativePath, string fileName ) 
		:base( relativePath, fileName ) {
		}

		public override void Setup(string relativePath, string fileName) {
            base.Setup(relativePath, fileName);
			// The asset's name follows the file name passed in, replacing whatever the base setup
			// assigned.
			Name = fileName;
		}

		public List<string> GetReferenceFilePath() {
			// The set drops paths the hook reports more than once; the returned list follows the
			// set's enumeration order, which need not match the order paths were added.
			HashSet<string> result = new HashSet<string>();

			onGetReferenceFilePath( result );

			List<string> result_list = new List<string>();

			foreach( string path in result ) {
				result_list.Add( path );
			}

			return result_list;
		}

		protected virtual void onGetReferenceFilePath( HashSet<string> localPaths ) {

		}

		/// <summary> 具体クラスに実装 </summary>
		/// <returns>true:軽量データ</returns>
		public override bool IsMetaData() {
			return false;
		}

		/// <summary> 具体クラスに実装  </summary>
		/// <returns>データシリアライズファイルの拡張子</returns>
		public override string GetExtension() {
			return LIGHTNING_EXTENSION.ASSET;
		}

	}

}
