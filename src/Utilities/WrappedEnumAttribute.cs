using System;

namespace Utilities
{
	/// <summary>
	/// Marks a string property that holds a list of the names of a flags enum.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class WrappedEnumAttribute : Attribute
	{
		private Type enumType;

		public WrappedEnumAttribute(Type enumType)
		{
			this.enumType = enumType;
		}

		public Type EnumType
		{
			get { return enumType; }
		}
	}
}
