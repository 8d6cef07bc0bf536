/*
 * Extension methods that convert objects to and from JSON with JavaScriptSerializer. ToJson
 * registers NullPropertiesConverter, which writes only the public properties that are non-null and
 * lack ScriptIgnore. FromJson uses a plain serializer, so the converter's throwing Deserialize is
 * never reached from here.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web.Script.Serialization;

namespace JSON.Namespace
{
    /// <summary>
    /// Преобразования в JSON и обратно
    /// </summary>
    public static class JSONHelper
    {
        public static string ToJson(this object obj)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.RegisterConverters(new JavaScriptConverter[] { new NullPropertiesConverter() });
            return serializer.Serialize(obj);
        }

        public static T FromJson<T>(this string input)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Deserialize<T>(input);
        }

        /// <summary>
        /// Пропускает свойства со значением null при сериализации
        /// </summary>
        private class NullPropertiesConverter : JavaScriptConverter
        {
            public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
            {
                throw new NotSupportedException();
            }

            public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
            {
                Dictionary<string, object> result = new Dictionary<string, object>();

                // Each public instance property is read by reflection, and one whose value is null
                // is left out entirely rather than written as null.
                foreach (PropertyInfo property in obj.GetType().GetProperties())
                {
                    bool ignored = property.IsDefined(typeof(ScriptIgnoreAttribute), true);
                    object value = property.GetValue(obj, BindingFlags.Public, null, null, null);

                    if (value != null && !ignored)
                    {
                        result.Add(property.Name, value);
                    }
                }

                return result;
            }

            public override IEnumerable<Type> SupportedTypes
            {
                // Claims every type declared in the converter's own assembly, so objects of any of
                // those types are serialized through this converter.
                get { return this.GetType().Assembly.GetTypes(); }
            }
        }
    }
}
