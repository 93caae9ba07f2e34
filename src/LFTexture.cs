/*
 * Texture asset recording an image path, its size, wrap mode, format, mipmap and normal-map
 * options, a linear flag and an average color. Fields marked NonSerialized and IgnoreMember, such
 * as mTexData and the resize sizes, live only at run time and start empty after loading. Write
 * skips an existing file unless mipmap creation is set or the caller forces it.
 */
using MessagePack;
using System;
using System.IO;

namespace LightningEngine
{
    [Serializable]
    [MessagePackObject(false)]
    public class LFTexture : LFAsset
    {
        #region enum type
        public enum WrapMode
        {
            Repeat = 0,
            Clamp = 1,
        }

        #endregion

        public LFTexture() { }
        public LFTexture(Guid guid) : base(guid) { }
        public LFTexture(string relativeDirName, string fileName) : base(relativeDirName, fileName) { }

        [Key("imagePath")]
        public string m_ImagePath;
        [Key("imageW")]
        public int m_Width;
        [Key("imageH")]
        public int m_Height;

        private WrapMode m_WrapMode;

        [Key("wrapMode")]
        public WrapMode Wrapmode
        {
            get { return m_WrapMode; }
            // Every assignment calls syncToUnity after storing the value, even when the value is
            // unchanged.
            set { m_WrapMode = value;  syncToUnity(); }
        }

        [Key("texFormat")]
        public LFTextureFormat m_TextureFormat = LFTextureFormat.DXT1;

        /// <summary>
        /// The defaults describe a single mip level with mipmap creation off.
        /// </summary>
        [Key("mipmapCount")]
        public int m_MipmapCount = 1;
        [Key("createdMipmap")]
        public bool m_CreateMipmap = false;

        private bool m_EncodeAsNormalMap = false;

        [Key("encodeAsNormalMap")]
        public bool EncodeAsNormalMap
        {
            get
            {
                return m_EncodeAsNormalMap;
            }
            set
            {
                m_EncodeAsNormalMap = value;
            }
        }

        private bool m_CreateNormalFromGrayscale = false;

        [Key("createNormalFromGrayscale")]
        public bool CreateNormalFromGrayscale
        {
            get
            {
                return m_CreateNormalFromGrayscale;
            }
            set
            {
                m_CreateNormalFromGrayscale = value;
            }
        }

        private byte[] m_StoreRawTextureData;

        [Key("linear")]
        public bool mLinear = false;

        [Key("averageColor")]
        public LFColor mAvarageColor = LFColor.white;

        [NonSerialized]
        [IgnoreMember]
        public byte[] mTexData;
        [NonSerialized]
        [IgnoreMember]
        public bool mMipmapChain = false;

        [NonSerialized]
        [IgnoreMember]
        public int m_ResizeWidth;
        [NonSerialized]
        [IgnoreMember]
        public int m_ResizeHeight;

        public void StoreGetRawTextureData()
        {
        }

        protected override void OnCopy(LFObject dst)
        {
            // Only m_ImagePath is copied here, and any other field reaches the copy only if
            // base.OnCopy copies it.
            base.OnCopy(dst);

            ((LFTexture)dst).m_ImagePath = this.m_ImagePath;
        }


        public override bool IsMetaData()
        {
            return false;
        }

        public override string GetExtension()
        {
            return LFObject.LIGHTNING_EXTENSION.TEXTURE;
        }

        protected override string GetInherentFolderName()
        {
            return "Texture";
        }

        public override void Write(bool force = false)
        {
            // Writes when the file at GetAbsolutePath is missing, when m_CreateMipmap is true, or
            // when force is set. For example, an existing file with both flags false is left as it
            // is. The base is always called with false, so the force decision is made here alone.
            if (!File.Exists(GetAbsolutePath()) || m_CreateMipmap || force)
            {
                base.Write(false);
            }
        }

        private void syncToUnity()
        {
        }
    }
}
