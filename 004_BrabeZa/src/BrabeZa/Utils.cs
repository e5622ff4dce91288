namespace BrabeZa
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Text;

    public class Utils
    {
        public static bool IsDirectoryWritable(string dirPath, bool throwIfFails = false)
        {
            try
            {
                using (var fs = File.Create(
                    Path.Combine(
                        dirPath, 
                        Path.GetRandomFileName()
                    ), 
                    1, 
                    FileOptions.DeleteOnClose)
                )
                { }
                return true;
            }
            catch
            {
                if (throwIfFails)
                    throw;

                return false;
            }
        }


        public static string var_dump(object obj, int recursion)
        {
            StringBuilder result = new StringBuilder();

            // Protect the method against endless recursion
            if (recursion < 5)
            {
                // Determine object type
                Type t = obj.GetType();

                // Get array with properties for this object
                PropertyInfo[] properties = t.GetProperties();

                foreach (PropertyInfo property in properties)
                {
                    try
                    {
                        // Get the property value
                        object value = property.GetValue(obj, null);

                        // Create indenting string to put in front of properties of a deeper level
                        // We'll need this when we display the property name and value
                        string indent = String.Empty;
                        const string spaces = "|   ";
                        const string trailingSpaces = "|...";

                        if (recursion > 0)
                        {
                            indent = new StringBuilder(trailingSpaces).Insert(0, spaces, recursion-1).ToString();
                        }

                        if (value != null)
                        {
                            // If the value is a string, add quotation marks
                            string displayValue = value.ToString();
                            if (value is string)
                                displayValue = String.Concat('"', displayValue, '"');

                            // Add property name and value to return string
                            result.AppendFormat("{0}{1} = {2}\n", indent, property.Name, displayValue);

                            try
                            {
                                if (!(value is ICollection))
                                {
                                    // Call var_dump() again to list child properties
                                    // This throws an exception if the current property value
                                    // is of an unsupported type (eg. it has not properties)
                                    result.Append(var_dump(value, recursion + 1));
                                }
                                else
                                {
                                    // The value is a collection (eg. it's an arraylist or generic list)
                                    // so loop through its elements and dump their properties
                                    int elementCount = 0;
                                    foreach (object element in (value as ICollection))
                                    {
                                        string elementName = String.Format("{0}[{1}]", property.Name, elementCount);

                                        // Add place-holder for array element name
                                        indent = new StringBuilder(trailingSpaces).Insert(0, spaces, recursion).ToString();

                                        // Add element name and value (= the object's ToString() value)
                                        result.AppendFormat("{0}{1} = {2}\n", indent, elementName, element == null ? "null" : element.ToString());

                                        // Dump the element's properties
                                        if (element != null)
                                            result.Append(var_dump(element, recursion + 2));

                                        elementCount++;
                                    }

                                    // Call var_dump() again to list child properties
                                    // This throws an exception if the current property value
                                    // is of an unsupported type (eg. it has not properties)
                                    result.Append(var_dump(value, recursion + 1));
                                }
                            }
                            catch
                            {
                                // Nothing to do here...
                            }
                        }
                        else
                        {
                            result.AppendFormat("{0}{1} = {2}\n", indent, property.Name, "null");
                        }
                    }
                    catch
                    {
                        // Some properties will throw an exception on property.GetValue(); they are ignored
                    }
                }
            }

            return result.ToString();
        }
    }
}
