using System.IO;

namespace LightningEngine
{
    /// <summary>
    /// Folders of the open project. PROJECT is the absolute root, set by the host; empty means no
    /// project is open. The other folders are relative to PROJECT.
    /// </summary>
    public static class LightningPath
    {
        public static string PROJECT = "";

        public static string ASSET = "Assets";

        public static string LIBRARY_METADATA = "Library" + Path.DirectorySeparatorChar + "Metadata";

        public static string ARTIFACTS_METADATA = "Library" + Path.DirectorySeparatorChar + "Artifacts";

        public static string LIBRARY_IES = "Library" + Path.DirectorySeparatorChar + "Ies";

        public static string LIBRARY_LUMINAIRE_XML = "Library" + Path.DirectorySeparatorChar + "LuminaireXml";

        /// <summary>
        /// PROJECT, a separator, then the relative path as given.
        /// </summary>
        public static string ConvertRelativeToAbsolutePath(string relative)
        {
            return PROJECT + Path.DirectorySeparatorChar + relative;
        }
    }
}
