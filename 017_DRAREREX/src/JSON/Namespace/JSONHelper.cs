/*
 * Converts objects to and from JSON with JavaScriptSerializer. ToJson registers
 * NullPropertiesConverter, so an object whose type lies in the converter's own assembly is written
 * as a dictionary of its public properties, leaving out null values and properties marked with
 * ScriptIgnore. FromJson deserializes with no converter registered, so the converter's Deserialize
 * is never reached from here.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Reflection;

namespace JSON.Namespace
{
    public static class JSONHelper
    {
        private class NullPropertiesConverter : JavaScriptConverter
        {
            public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
            {
                throw new NotSupportedException();
            }

            public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
            {
                var dictionary = new Dictionary<string, object>();
                foreach (var prop in obj.GetType().GetProperties())
                {
                    bool isIgnore = prop.IsDefined(typeof(ScriptIgnoreAttribute), true);
                    var val = prop.GetValue(obj, BindingFlags.Public, null, null, null);
                    // Non-nullable value-type properties are never null once boxed, so an int
                    // property holding 0 is still emitted, while a null string property is
                    // dropped.
                    if (val != null && !isIgnore)
                    {
                        dictionary.Add(prop.Name, val);
                    }
                }
                return dictionary;
            }

            public override IEnumerable<Type> SupportedTypes
            {
                get { return GetType().Assembly.GetTypes(); }
            }
        }

        public static string ToJson(this object obj)
        {
            var serialize = new JavaScriptSerializer();
            serialize.RegisterConverters(new JavaScriptConverter[] { new NullPropertiesConverter() });
            return serialize.Serialize(obj);
        }

        public static T FromJson<T>(this string input)
        {
            var serialize = new JavaScriptSerializer();
            return serialize.Deserialize<T>(input);
        }
    }
}
