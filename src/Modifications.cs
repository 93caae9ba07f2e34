/*
 * Describes one prefab override as data: Modification holds a target Guid, a property path and a
 * new value, and AddedComponent also carries the Guid of a component added to a game object. Both
 * map properties to MessagePack string keys instead of index keys.
 */
using System;
using MessagePack;

namespace LightningEngine
{
	[Serializable]
	[MessagePackObject(false)]
	public class Modification
	{
		public Modification(){}

		public Modification(Guid target, string propertyPath, object value)
		{
			m_Target = target;
			m_PropertyPath = propertyPath;
			m_Value = value;
		}

		[Key("target")]
		public Guid Target
		{
			get { return m_Target; }
			set { m_Target = value; }
		}


		[Key("propertyPath")]
		public string PropertyPath
		{
			get { return m_PropertyPath; }
			set { m_PropertyPath = value; }
		}

		[Key("value")]
		public object Value
		{
			get { return m_Value; }
			set { m_Value = value; }
		}

		private Guid m_Target;
		private string m_PropertyPath;
		private object m_Value;
	}

	[Serializable]
	[MessagePackObject(false)]
	public class AddedComponent : Modification
	{
		public AddedComponent() {}

		/// <summary>
		/// The game object Guid becomes the base Target and the property path is set to null, since
		/// an added component has no single property.
		/// </summary>
		public AddedComponent(Guid gameObjectGuid, Guid componentGuid, object value) : base(gameObjectGuid, null, value)
		{
			m_ComponentGuid = componentGuid;
		}

		[Key("componentGuid")]
		public Guid ComponentGuid
		{
			get { return m_ComponentGuid; }
			set { m_ComponentGuid = value; }
		}

		private Guid m_ComponentGuid;
	}
}
