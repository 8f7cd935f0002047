/*
 * Maps enum values to and from the text of their DescriptionAttribute by reflecting over the
 * enum's fields, so a value can be shown by its description and a chosen description turned back
 * into a value.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace mibelia.Views.Helpers
{
    static class EnumHelpers
    {
        public static string GetDescription(Enum value)
        {
            // The field is looked up by the value's name, so a value with no single matching
            // field, such as a combined flags value, makes GetField return null and the chain
            // throw.
            DescriptionAttribute attr = value.GetType().GetField(value.ToString())
                .GetCustomAttributes(typeof(DescriptionAttribute), false).SingleOrDefault() as DescriptionAttribute;

            if (attr == null)
                return value.ToString();

            return attr.Description;
        }

        public static T GetValue<T>(string description)
        {
            var type = typeof(T);
            if (!type.IsEnum) throw new ArgumentException();

            FieldInfo[] fields = type.GetFields();
            var field = fields
                            .SelectMany(f =>
                                        f.GetCustomAttributes(typeof(DescriptionAttribute), false),
                        (f, a) => new { Field = f, Att = a })
                            .Where(a => ((DescriptionAttribute)a.Att)
                                 .Description == description).SingleOrDefault();
            // No description match gives default(T); two fields with the same description make
            // SingleOrDefault throw.
            return field == null ? default(T) : (T)field.Field.GetRawConstantValue();
        }
    }
}
