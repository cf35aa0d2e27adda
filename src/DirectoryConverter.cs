/*
 * Supplies the drop-down lists the property grid shows for string properties that use this
 * converter. The list holds the folder names from "skins", or, for a property named Theme, only
 * names that have a theme.xml under the Themes folder, followed by "None".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using System.Drawing.Design;

namespace VirtualV1
{
    public class DirectoryConverter : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        /// <summary>
        /// Exclusive values mean the grid accepts only listed names and no typed text.
        /// </summary>
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return true;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            ArrayList dirNames = new ArrayList(Display.getDirectoryNames("skins"));

            //add themes
            if (context.PropertyDescriptor.Name == "Theme")
            {
                // Every collected name, skin folder names included, is checked against
                // Themes/<name>/theme.xml under the startup path, so a skin name with no matching
                // theme drops out.
                dirNames.AddRange(Display.getDirectoryNames("Themes"));
                ArrayList dirNameHolder = new ArrayList();

                foreach (String dir in dirNames)
                {
                    String fileName = Application.StartupPath + "/Themes/" + dir + "/theme.xml";
                    if (File.Exists(fileName))
                        dirNameHolder.Add(dir);
                }

                dirNames = dirNameHolder;
                // None is added after the filter, so it is offered even when no theme folder
                // qualifies.
                dirNames.Add("None");
            }

            return new StandardValuesCollection(dirNames);
        }
    }

}
