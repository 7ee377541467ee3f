using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Common.Enums
{
    /// <summary>
    /// Reads a JSON array of member names into one TEnum value by OR-ing the numeric values of the
    /// members, so a repeated name or a group with one of its members sets each bit once.
    /// </summary>
    public class FlagsConverter<TEnum> : JsonConverter where TEnum : struct, IComparable, IConvertible, IFormattable
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType.IsEnum && objectType.GetCustomAttributes(typeof(FlagsAttribute), false).Length > 0;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Only the enum this converter was built for is accepted.
            if (typeof(TEnum) != objectType)
            {
                throw new Exception($"Types are different: Generic - {typeof(TEnum)}, Used - {objectType}");
            }

            var array = JArray.Load(reader);

            var result = 0;
            // Each name must parse as a TEnum member. For example, ["SpUser","CustomerUser"] gives
            // 8 | 256 = 264.
            foreach (var item in array.Values<string>())
            {
                result |= Convert.ToInt32(Enum.Parse(objectType, item));
            }

            // An empty array gives 0, which is none.
            return Enum.ToObject(objectType, result);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
