using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms.Design;

namespace Utilities
{
	/// <summary>
	/// FlaggedEnumEditor
	/// A UITypeEditor for FlagsAttribute enums, or a string with a WrappedEnum attribute.
	/// </summary>
	public class FlaggedEnumEditor : UITypeEditor
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public FlaggedEnumEditor()
		{
			
		}

		/// <summary>
		/// EditValue
		/// </summary>
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // Holds the starting mask; -1 sets every bit, so each listed name starts checked
            // unless a branch below narrows it.
            bool valid = false;
            Type enumType = null;
            Type contextType = null;
            int mask = -1;
            if (context != null && context.Instance != null && context.PropertyDescriptor != null && provider != null)
            {
                contextType = context.PropertyDescriptor.PropertyType;
                //check if it is an enum
                if (contextType.IsEnum)
                {
                    enumType = contextType;
                    // An enum property arrives boxed as its own enum type, whose underlying type
                    // need not be int.
                    mask = Convert.ToInt32(value);
                    valid = true;
                }
                else if (contextType == typeof(string))
                {
                    //check if the strings are represent a WrappedEnumAttribute
                    WrappedEnumAttribute wrap = context.PropertyDescriptor.Attributes[typeof(WrappedEnumAttribute)] as WrappedEnumAttribute;
                    if (wrap != null && wrap.EnumType != null && wrap.EnumType.IsEnum)
                    {
                        enumType = wrap.EnumType;
                        //check for none or all
                        string stringValue = Convert.ToString(value);
                        // The exact words "None" and "All" are compared case-sensitively; any
                        // other casing falls through to the list parse, where null is an empty list.
                        if (stringValue.Equals("None"))
                        {
                            mask = 0;
                            valid = true;
                        }
                        else if (stringValue.Equals("All"))
                        {
                            mask = -1;
                            valid = true;
                        }
                        else
                        {
                            //try to parse the list
                            mask = 0;
                            // Parses text such as "Ka, Laser" into one OR-ed mask; empty pieces
                            // from stray commas and unknown names are skipped.
                            foreach (string str in stringValue.Trim().Split(','))
                            {
                                string trimmed = str.Trim();
                                if (trimmed.Length > 0)
                                {
                                    try
                                    {
                                        mask |= Convert.ToInt32(Enum.Parse(enumType, trimmed, true));
                                    }
                                    catch (ArgumentException)
                                    {
                                    }
                                }
                            }
                            valid = true;
                        }
                    }
                }
            }

            //if we couldn't do anything, don't do anything
            if (!valid)
                return value;

            CheckedListBox clb = new CheckedListBox();
            clb.CheckOnClick = true;
            IWindowsFormsEditorService service = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));

            //populate the list with values and check the current values
            foreach (string val in Enum.GetNames(enumType))
            {
                // A name counts as set when any of its bits overlaps the mask, so a name whose
                // value is zero is never checked.
                bool holdState = ((mask & Convert.ToInt32(Enum.Parse(enumType, val))) != 0);
                clb.Items.Add(val, holdState);
            }

            //make its height larger and pop it up
            System.Drawing.Size size = new System.Drawing.Size(clb.Size.Width, clb.PreferredHeight * 10 / 8);
            clb.Size = size;

            // Blocks until the drop-down closes; the checked items are read only after that.
            service.DropDownControl(clb);

            //use new values
            int v = 0;
            // An enum property gets the mask v as its own enum type, a wrapped string the
            // comma-joined names.
            string newMaskValue = "";
            foreach (string val in clb.CheckedItems)
            {
                v |= Convert.ToInt32(Enum.Parse(enumType, val));
                newMaskValue += val + ", ";
            }
            clb.Dispose();

            //trim extra spaces off of the string
            newMaskValue = newMaskValue.TrimEnd(" ,".ToCharArray());

            if (contextType.IsEnum)
                return Enum.ToObject(enumType, v);
            return newMaskValue;
		}

		/// <summary>
		/// GetEditStyle
		/// </summary>
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{
			if (context != null && context.Instance != null)
			{
				return UITypeEditorEditStyle.DropDown;
			}
			return base.GetEditStyle(context);
		}
	}
}
