/*
 * Describes a light asset: a LightParams value with luminaire figures such as size, power, flux
 * and colour, plus paths to a luminaire XML file and an IES file. After loading, a zero flux
 * factor flags the light as a load failure. An empty product name is filled from the name field.
 * The XML and IES files are copied from their stored paths into library locations built from the
 * project path settings, and those same relative locations are reported as the asset's file
 * references.
 */
using MessagePack;
using System;
using System.IO;

namespace LightningEngine {
	[Serializable]
	[MessagePackObject()]
	public struct LightParams {

		public enum CalculationMode {
			Standard,
			EmmsiveOnly,//emissiveのみで計算する
		}

		[Key("productName")]
		public string mProductName;
		[Key("luminaireType")]
		public string mLuminaireType;
		[Key("bodyWidth")]
		public float mBodyWidth;
		[Key("bodyLength")]
		public float mBodyLength;
		[Key("bodyThickness")]
		public float mBodyThickness;
		[Key("bodyDiameter")]
		public float mBodyDiameter;
		[Key("lightSourceLength")]
		public float mLightSourceLength;
		[Key("lightSourceWidth")]
		public float mLightSourceWidth;
		[Key("allWat")]
		public float mAllWat;                   // 定格電力（ランプ取付時）
		[Key("colorTemperature")]
		public int	mColorTemperature;          // 色温度（小数第一位まで入力・単位＝K）
		[Key("lossFactor")]
		public float mLossFactor;               // 損光率
		[Key("lightFlux")]
		public float m_LightFlux;               // 定格光束
		[Key("isSystemAsset")]
		public bool mIsSystemAsset;
		[Key("name")]
		public string m_Name;
		[IgnoreMember()]
		public float m_CandelaCoeff;            // 光束から最大光度を算出する係数
		[Key("lightColor")]
		public LFColor m_LightColor;
		[Key("shape2D")]
		public int mShape2D;                    // 2D表示形状
		[NonSerialized]
		[Key("fluxFactor")]
		public float mFluxFactor;               // 光束反映率
		[NonSerialized]
		[Key("lockOverwriteBodyMesh")]
		public bool mLockOverwriteBodyMesh;     // 本体形状情報のライブラリ上書保存ロック
		[NonSerialized]
		[Key("lightCount")]
		public int mLightCount;
		[NonSerialized]
		[Key("calculationMode")]
		public CalculationMode m_CalculationMode;


		/// <summary>
		/// Copies every field to dst except mIsSystemAsset, which dst keeps. The last four values
		/// go through the accessors, so a light count of 0 arrives in dst as 1.
		/// </summary>
		public void CopyToAttributes( ref LightParams dst ) {
			dst.mProductName = mProductName;
			dst.mLuminaireType = mLuminaireType;
			dst.mBodyWidth = mBodyWidth;
			dst.mBodyLength = mBodyLength;
			dst.mBodyThickness = mBodyThickness;
			dst.mBodyDiameter = mBodyDiameter;
			dst.mLightSourceLength = mLightSourceLength;
			dst.mLightSourceWidth = mLightSourceWidth;
			dst.mAllWat = mAllWat;
			dst.mColorTemperature = mColorTemperature;
			dst.mLossFactor = mLossFactor;
			dst.m_LightFlux = m_LightFlux;
			dst.m_Name = m_Name;
			dst.m_CandelaCoeff = m_CandelaCoeff;
			dst.m_LightColor = m_LightColor;
			dst.mShape2D = mShape2D;
			dst.SetFluxFactor( GetFluxFactor() );
			dst.SetLockOverwriteBodyMesh( GetLockOverwriteBodyMesh() );
			dst.SetLightCount( GetLightCount() );
			dst.SetCalculationMode( GetCalculationMode() );
		}

		public void SetLockOverwriteBodyMesh( bool overwrite ) {
			mLockOverwriteBodyMesh = overwrite;
		}

		public bool GetLockOverwriteBodyMesh() {
			return mLockOverwriteBodyMesh;
		}

        public void SetFluxFactor( float factor ) {
            mFluxFactor = factor;
        }

        public float GetFluxFactor() {
            return mFluxFactor;
        }

        public void SetLightCount( int count ) {
            mLightCount = count;
        }

        public int GetLightCount() {
            // Never below one: a stored count of 0 or -3 reads as 1, while 4 reads as 4.
            return Math.Max( 1, mLightCount );
        }
		public void SetCalculationMode( CalculationMode mode ) {
			m_CalculationMode = mode;
		}

		public CalculationMode GetCalculationMode() {
			return m_CalculationMode;
		}
	}


	/// <summary>
	/// ライトアセットクラス
	/// </summary>
	[Serializable]
	[MessagePackObject()]
	public class LFLight : LFAsset, IMessagePackSerializationCallbackReceiver {

		// 光源XMLファイルのパス
		[Key("luminaireXmlPath")]
		string m_LuminaireXmlPath;

		// iesファイルのパス（LF内部のiesファイルフォルダ）
		string m_IesSrcPath;

		LightParams m_LightParams;

        [NonSerialized]
        bool m_LoadFailure = false;

		[Key( "luminaireXmlPath" )]
		public string LuminaireXmlPath {
			get {
				return m_LuminaireXmlPath;
			}
			set {
				m_LuminaireXmlPath = value;
			}
		}

		[Key( "iesSrcPath" )]
		public string IesSrcPath {
			get {
				return m_IesSrcPath;
			}
			set {
				m_IesSrcPath = value;
			}
		}

		[Key( "lightParams" )]
		public LightParams LightParams {
			get {
				return m_LightParams;
			}
			set {
				m_LightParams = value;
			}
		}

        [IgnoreMember]
        public bool LoadFailure {
            get {
                return m_LoadFailure;
            }
        }

		public LFLight() {
		}

		public LFLight( Guid guid ) 
		:base( guid ) {
		}

        public LFLight( string dir_path, string file_name )
        : base( dir_path, file_name ) {
            Init();
            m_FileName = CheckIllegalstring( file_name ) + GetExtension();
        }

        public override void OnAfterDeserialize() {
            base.OnAfterDeserialize();
            // Zero is also the value of a default LightParams. The flag is only ever set here,
            // never cleared.
            if( m_LightParams.GetFluxFactor() == 0.0f ) {
                m_LoadFailure = true;
            }
        }

		protected override void OnCopy(LFObject dst) {
			base.OnCopy(dst);
			// The cast assumes dst is an LFLight. The struct assignment copies the parameters, so
			// the two lights do not share them afterwards.
			LFLight dstLight = (LFLight)dst;
			dstLight.m_LuminaireXmlPath = m_LuminaireXmlPath;
			dstLight.m_IesSrcPath = m_IesSrcPath;
			dstLight.m_LightParams = m_LightParams;
        }

        /// <summary> 具体クラスに実装 </summary>
        /// <returns>true:軽量データ</returns>
        public override bool IsMetaData() {
			return true;
		}

        /// <summary> 具体クラスに実装  </summary>
        /// <returns>データシリアライズファイルの拡張子</returns>
        public override string GetExtension() {
			return LIGHTNING_EXTENSION.LIGHT;
		}

		protected override void OnDeserializePostProcess(bool overwrite) {
			base.OnDeserializePostProcess( overwrite );

			// When only m_Name is set, it becomes the product name, and Dirty is raised so the
			// filled value can be written back.
			if( string.IsNullOrEmpty( m_LightParams.mProductName ) ) {
				if( !string.IsNullOrEmpty( m_LightParams.m_Name ) ) {
					m_LightParams.mProductName = m_LightParams.m_Name;
					base.Dirty = true;
				}
			}

			if( !string.IsNullOrEmpty( m_LuminaireXmlPath ) ) {
				// Computing the target also creates its directory. The stored path is then used as
				// a file path in its own right. The XML is copied only when that file exists,
				// differs from the target and overwrite is true; copy errors are logged, not
				// thrown.
				var srcPath = GetLuminaireXmlAbsolutePath ();
				if( !string.IsNullOrEmpty( srcPath ) ) {
					if( File.Exists( m_LuminaireXmlPath ) && m_LuminaireXmlPath != srcPath ) {
						if( overwrite ) {
							try {
								File.Copy( m_LuminaireXmlPath, srcPath, true );
							}
							catch( Exception ex ) {
								LFConvertUtil.LogError("LFLight::OnDeserializePostProcess XML Copy exception = "+ex);
							}
						}
					}
				}
			}
			if( !string.IsNullOrEmpty( m_IesSrcPath ) ) {
				var srcPath = GetIesAbsolutePath();
				if( !string.IsNullOrEmpty( srcPath ) ) {
					if( File.Exists( m_IesSrcPath ) && m_IesSrcPath != srcPath ) {
						// Unlike the XML case, the IES file is also copied when the target does
						// not exist yet, even without overwrite.
						if( overwrite || !File.Exists( srcPath ) ) {
							try {
								File.Copy( m_IesSrcPath, srcPath, true );
							}
							catch( Exception ex ) {
								LFConvertUtil.LogError("LFLight::OnDeserializePostProcess Ies Copy exception = "+ex);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns null when no project path is set. Otherwise it converts the relative XML path to
		/// absolute form and creates the parent directory if absent, so calling it touches the
		/// filesystem.
		/// </summary>
		public string GetLuminaireXmlAbsolutePath() {
			if( string.IsNullOrEmpty( LightningPath.PROJECT ) ) {
				return null;
			}
			string relativeXmlPath = getLuminaireXmlRelativePath();
			string XmlPath = null;
			if (!string.IsNullOrEmpty(relativeXmlPath))
			{
				XmlPath = LightningPath.ConvertRelativeToAbsolutePath(relativeXmlPath);
				var dirName = System.IO.Path.GetDirectoryName(XmlPath);
				if (System.IO.Directory.Exists(dirName) == false) {
					System.IO.Directory.CreateDirectory(dirName);
				}
			}
			return XmlPath;
		}

		private string getLuminaireXmlRelativePath() {
			if( string.IsNullOrEmpty( LightningPath.PROJECT ) ) {
				return null;
			}
			char split = System.IO.Path.DirectorySeparatorChar;
			// The XML name comes from the stored path when there is one, else from the asset name.
			// A stored path ending in Lamp.xml gives the luminaire XML library folder, a separator
			// and Lamp.xml.
			var xmlName = ( string.IsNullOrEmpty( m_LuminaireXmlPath ) ? this.Name : System.IO.Path.GetFileNameWithoutExtension( m_LuminaireXmlPath ) );
			var relativeXmlPath = ( string.IsNullOrEmpty( LightningPath.LIBRARY_LUMINAIRE_XML ) ? null : LightningPath.LIBRARY_LUMINAIRE_XML );
			relativeXmlPath = relativeXmlPath + split.ToString() + xmlName + ".xml";
			return relativeXmlPath;
		}

		public string GetIesAbsolutePath() {
			if( string.IsNullOrEmpty( LightningPath.PROJECT ) ) {
				return null;
			}
			string relativeIesPath = getIesRelativePath();
			// The relative path cannot be null here because getIesRelativePath always appends a
			// file name; the parent directory is created if absent.
			string IesPath = LightningPath.ConvertRelativeToAbsolutePath(relativeIesPath);
			string dirName = System.IO.Path.GetDirectoryName(IesPath);
			if (System.IO.Directory.Exists(dirName) == false) {
				System.IO.Directory.CreateDirectory(dirName);
			}
			return IesPath;
		}

		private string getIesRelativePath() {
			string relativeIesDir = null;
			var split = System.IO.Path.DirectorySeparatorChar;
			// Uses the IES library folder when configured, else an Ies subfolder under the asset's
			// own relative directory. The file name is the sanitized asset name plus .ies, not the
			// name in the stored IES path.
			if( !string.IsNullOrEmpty( LightningPath.LIBRARY_IES ) ) {
				relativeIesDir = LightningPath.LIBRARY_IES;
			}else {
				relativeIesDir = RelativeDirectoryName;
				relativeIesDir = relativeIesDir + split.ToString() + "Ies" + split.ToString();
			}
			return relativeIesDir + split.ToString()  + LFConvertUtil.CheckFileNameIllegalstring(Name) + ".ies";
		}


		protected override void onGetReferenceFilePath( System.Collections.Generic.HashSet<string> localPaths ) {
			// Reports the computed copy targets, not the stored source paths; the XML path is
			// skipped only when no project path is set.
			string iesPath = getIesRelativePath();
			string xmlPath = getLuminaireXmlRelativePath();

			if( !string.IsNullOrEmpty( iesPath ) ) {
				if( !localPaths.Contains( iesPath ) ) {
					localPaths.Add( iesPath );
				}
			}
			if( !string.IsNullOrEmpty( xmlPath ) ) {
				if( !localPaths.Contains( xmlPath ) ) {
					localPaths.Add( xmlPath );
				}
			}
		}
	}
}
