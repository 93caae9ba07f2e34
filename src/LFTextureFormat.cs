namespace LightningEngine
{
    /// <summary>
    /// Compression format of an LFTexture.
    /// </summary>
    public enum LFTextureFormat
    {
        DXT1,
    }
}
