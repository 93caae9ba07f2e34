/*
 * Mutable pair of a property path and its value, used in LFPrefabInstance's per-Guid property
 * dictionaries.
 */
namespace LightningEngine
{
	public class SerializedProperty
	{
		public SerializedProperty (string property_path, object value) {
			m_PropertyPath = property_path;
			m_Value = value;
		}

		public string propertyPath
		{
			get { return m_PropertyPath; }
			set { m_PropertyPath = value; }
		}

		public object value
		{
			get { return m_Value; }
			set { m_Value = value; }
		}

		private string m_PropertyPath;
		private object m_Value;
	}
}
