using System;

namespace Solnenia.Services
{
	/// <summary>
	/// Creates configured objects from their type names.
	/// </summary>
	public class GenericFactory
	{
		/// <summary>
		/// An instance of the named type.
		/// </summary>
		public static object Create(string typeName)
		{
			Type type = Type.GetType(typeName);
			if (type == null)
			{
				throw new Exception("Could not load type " + typeName);
			}
			return Activator.CreateInstance(type);
		}
	}
}
