/*
 * Component that points at an LFLight by Guid and holds override light parameters. Each Override*
 * setter writes into the params and into a matching unsaved cached field. Assigning
 * OverrideLightParams runs every one of those setters again, so the cached fields follow the new
 * params. The light reference is restored after loading through deserializeLight, which is
 * registered in OnFindGuidDeserializer. OnAfterDeserialize keeps DivideNum at least 1 on each
 * axis.
 */
using MessagePack;
using System;
using System.Collections.Generic;

namespace LightningEngine
{
    [Serializable]
    [MessagePackObject(false)]
    public class LFLightRenderer : LFComponent, IAnimationNotificationReceiver
    {
        /// <summary>
        /// Each member's value equals the number in its name, powers of two from 8 to 8192, so
        /// casting to int gives the size directly.
        /// </summary>
        public enum ShadowTextureSize
        {
            x8      = 8,
            x16     = 16,
            x32     = 32,
            x64     = 64,
            x128    = 128,
            x256    = 256,
            x512    = 512,
            x1024   = 1024,
            x2048   = 2048,
            x4096   = 4096,
            x8192   = 8192,
        }

        /// <summary>
        /// These cached values are written only by the Override* setters and are not serialized.
        /// </summary>
        [NonSerialized]
        float m_LightFlux = 0;
        [NonSerialized]
        float m_ColorTemperature = 0;
        [NonSerialized]
        float m_FluxFactor = 0;
        [NonSerialized]
        float m_LossFactor = 0;
        [NonSerialized]
        [IgnoreMember]
        public LFColor m_LightColor;

        [NonSerialized]
        LightParams.CalculationMode                 m_CalculationMode;


        Guid m_LightId = Guid.Empty;

        [NonSerialized]
        [Key("shadowTextureSize")]
        public ShadowTextureSize mShadowTextureSize = ShadowTextureSize.x64;

        /// <summary>
        /// Setting the id clears the cached m_Light, so a new id is never paired with the old
        /// object. The reference returns when deserializeLight runs.
        /// </summary>
        [Key("lightId")]
        public Guid LightId
        {
            get { return m_LightId; }
            set { m_LightId = value;
                m_Light = null; }
        }

        [Key("overrideLightParams")]
        public LightParams OverrideLightParams
        {
            get { return m_OverrideLightParams; }
            set { m_OverrideLightParams = value;

                // Each self-assignment runs that property's setter, which writes the value read
                // from the new params back into them and refreshes the matching cached field, for
                // example m_LightFlux.
                OverrideLightFlux = OverrideLightFlux;
                OverrideLightColor = OverrideLightColor;
                OverrideColorTemperature = OverrideColorTemperature;
                OverrideLossFactor = OverrideLossFactor;
                OverrideFluxFactor = OverrideFluxFactor;
            }
        }

        LightParams m_OverrideLightParams;

        [NonSerialized]
        LFLight m_Light;

        /// <summary>
        /// The default is one division per axis. OnAfterDeserialize raises any loaded component
        /// below 1 to 1.
        /// </summary>
        [NonSerialized]
        private LFVector2 m_DivideNum = LFVector2.one;
        [Key("divideNum")]
        public LFVector2 DivideNum
        {
            get { return m_DivideNum; }
            set { m_DivideNum = value; }
        }

        [IgnoreMember]
        public LFLight Light {
            get { return m_Light; }
            set {
                m_Light = value;
                m_LightId = (m_Light != null) ? m_Light.Guid : Guid.Empty;
            }
        }

        [IgnoreMember]
        public float OverrideLightFlux
        {
            get { return m_OverrideLightParams.m_LightFlux; }
            set { m_OverrideLightParams.m_LightFlux = value;
                m_LightFlux = value; }
        }

        [IgnoreMember]
        public LFColor OverrideLightColor
        {
            get { return m_OverrideLightParams.m_LightColor; }
            set { m_OverrideLightParams.m_LightColor = value;
                m_LightColor = value; }
        }

        [IgnoreMember]
        public int OverrideColorTemperature
        {
            get { return m_OverrideLightParams.mColorTemperature; }
            set { m_OverrideLightParams.mColorTemperature = value;
                m_ColorTemperature = value; }
        }

        [IgnoreMember]
        public float OverrideLossFactor
        {
            get { return m_OverrideLightParams.mLossFactor; }
            set { m_OverrideLightParams.mLossFactor = value;
                m_LossFactor = value;
            }
        }


        [IgnoreMember]
        public float OverrideFluxFactor
        {
            get { return m_OverrideLightParams.GetFluxFactor(); }
            set { m_OverrideLightParams.SetFluxFactor(value);
                m_FluxFactor = value;
            }
        }
  
        public LFLightRenderer() : base()
        {

        }

        protected override void OnCopy(LFObject dst)
        {
            base.OnCopy(dst);
            LFLightRenderer cp = ((LFLightRenderer)dst);

            //light params copy
            var lightParams = cp.OverrideLightParams;
            // Fills the copy's current params from this instance in a local, then assigns them
            // back through the setter so the copy's cached fields are refreshed too.
            this.m_OverrideLightParams.CopyToAttributes(ref lightParams);
            cp.OverrideLightParams = lightParams;

            //others
            cp.Light = this.Light;
            cp.mShadowTextureSize = this.mShadowTextureSize;
            cp.m_DivideNum = this.m_DivideNum;
        }

        public override void OnAfterDeserialize()
        {
            base.OnAfterDeserialize();

            // For example, a loaded DivideNum of (0, 3) becomes (1, 3). Any value below 1,
            // including a negative one, is raised to 1.
            this.m_DivideNum.x = LFMathf.Max(1, this.m_DivideNum.x);
            this.m_DivideNum.y = LFMathf.Max(1, this.m_DivideNum.y);
        }

        protected override void OnRefleshReffernceGuid()
        {
            base.OnRefleshReffernceGuid();
            // Self-assignment recomputes m_LightId from the current light. With no light, the id
            // becomes Guid.Empty.
            this.Light = this.Light;
        }

        protected override void OnFindGuidDeserializer(List<GuidDeserializer> deserializers)
        {
            base.OnFindGuidDeserializer(deserializers);
            // An empty id means no light, so no resolution callback is registered.
            if (Guid.Empty.Equals(m_LightId)) return;

            deserializers.Add(new GuidDeserializer(m_LightId, new GuidSetter(deserializeLight)));
        }

        protected override void OnGetAllItem(HashSet<LFObject> allItems)
        {
 	        base.OnGetAllItem(allItems);
            // Adds the referenced light, and whatever it collects, to the shared set.
            if (this.m_Light != null) this.m_Light.GetAllItem(allItems);
        }
        

        public void InitializeOverrideLightParams()
        {
            if (Light != null)
            {
                // Seeds the overrides from the light's own params. This writes the field directly,
                // so m_LightFlux and the other cached fields keep their old values until
                // OverrideLightParams is assigned. With no light, nothing changes.
                Light.LightParams.CopyToAttributes(ref m_OverrideLightParams);
            }
        }

        void deserializeLight(LFObject lfObject, params object[] args)
        {
            this.Light = (LFLight)lfObject;
        }
    }

}
