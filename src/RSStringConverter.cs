/*
 * Gives string properties in a PropertyGrid a drop-down built from the shared static
 * PropertyStringList, read afresh on every call, so one assignment changes the list for every
 * property using this converter.
 */
using System.ComponentModel;

namespace BelnoRel
{
    /// <summary>
    /// 属性窗口中字符串属性的下拉列表，列表内容在打开窗口前放入PropertyStringList
    /// </summary>
    public class RSStringConverter : StringConverter
    {
        public static string[] PropertyStringList = new string[0];

        /// <summary>
        /// The list is not made exclusive (the base default stays false), so text outside it can
        /// still be typed.
        /// </summary>
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new TypeConverter.StandardValuesCollection(PropertyStringList);
        }
    }
}
