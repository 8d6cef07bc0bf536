/*
 * Converts objects to JSON and JSON to a requested type with JavaScriptSerializer. ToJson adds a
 * private converter that writes only public properties holding a non-null value and lacking
 * ScriptIgnore. FromJson registers no converter, so parsing follows the serializer's defaults.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Runtime.Serialization.Json;

namespace JSON.Namespace
{
    public static class JSONHelper
    {
        public static string ToJson(this object obj)
        {
            var serializer = new JavaScriptSerializer();
            serializer.RegisterConverters(new JavaScriptConverter[] { new NullPropertiesConverter() });
            return serializer.Serialize(obj);
        }

        public static T FromJson<T>(this string input)
        {
            var serializer = new JavaScriptSerializer();
            return serializer.Deserialize<T>(input);
        }

        private class NullPropertiesConverter : JavaScriptConverter
        {
            public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
            {
                throw new NotImplementedException();
            }

            public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
            {
                var result = new Dictionary<string, object>();
                // For example, Name "a" and Note null give {"Name":"a"}. Nested values go back
                // through the serializer and are filtered the same way when their type is
                // supported.
                var properties = obj.GetType().GetProperties();
                foreach (var property in properties)
                {
                    var ignored = property.IsDefined(typeof(ScriptIgnoreAttribute), true);
                    var value = property.GetValue(obj, System.Reflection.BindingFlags.Public, null, null, null);
                    if (value != null && !ignored)
                    {
                        result.Add(property.Name, value);
                    }
                }

                return result;
            }

            public override IEnumerable<Type> SupportedTypes
            {
                // The converter is used only for types declared in the assembly that holds this
                // helper. Objects of other types get the serializer's default output, nulls
                // included.
                get { return GetType().Assembly.GetTypes(); }
            }
        }
    }
}
