/*
 * Extension methods that convert objects to JSON and back with JavaScriptSerializer. ToJson
 * registers NullPropertiesConverter, which writes an object's public properties as a name-to-value
 * dictionary and leaves out null values and properties marked ScriptIgnore. FromJson uses a plain
 * serializer without the converter, so reading is not affected by it.
 */
using System;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Collections.Generic;

namespace JSON.Namespace
{
    public static class JSONHelper
    {
        public static string ToJson(this object obj)
        {
            var serializer = new JavaScriptSerializer();
            serializer.RegisterConverters(new[] { new NullPropertiesConverter() });
            return serializer.Serialize(obj);
        }

        public static T FromJson<T>(this string input)
        {
            var serialize = new JavaScriptSerializer();
            return serialize.Deserialize<T>(input);
        }

        class NullPropertiesConverter : JavaScriptConverter
        {
            public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
            {
                throw new NotSupportedException();
            }
            public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
            {
                var dictionary = new Dictionary<string, object>();

                foreach (var property in obj.GetType().GetProperties())
                {
                    var hasIgnore = property.IsDefined(typeof(ScriptIgnoreAttribute), true);
                    var propertyValue = property.GetValue(obj, BindingFlags.Public, null, null, null); 
                    if (propertyValue != null && !hasIgnore)
                        dictionary.Add(property.Name, propertyValue);
                }
                return dictionary;
            }
            public override IEnumerable<Type> SupportedTypes
            {
                // The converter claims every type declared in this helper's own assembly. Only
                // objects of those types lose their null properties; other types are serialized
                // normally.
                get { return GetType().Assembly.GetTypes(); }
            }
        }
    }


}
