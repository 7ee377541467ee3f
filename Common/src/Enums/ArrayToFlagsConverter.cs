/*
 * Converts a [Flags] enum to and from a JSON array of member names: reading joins the names with
 * commas for Enum.Parse to combine, and writing splits the value into single set bits and names
 * each one.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace Common.Enums
{
    public class ArrayToFlagsConverter<TEnum> : JsonConverter where TEnum : struct, IComparable, IConvertible, IFormattable
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType.IsEnum && objectType.GetCustomAttributes(typeof(FlagsAttribute), false).Length > 0;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (typeof(TEnum) != objectType)
            {
                throw new Exception($"Types are different: Generic - {typeof(TEnum)}, Used - {objectType}");
            }

            var array = JArray.Load(reader);
            // An empty array gives zero, since Aggregate throws on an empty sequence.
            if (!array.HasValues) return default(TEnum);

            var arr = array.Values<string>();
            var res = arr.Aggregate((v1, v2) => $"{v1},{v2}");

            return Enum.Parse(objectType, res);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Reversing the binary string makes each index equal its bit position, so 264
            // (100001000) gives 1000 = 8, SpUser, and 1 with eight zeros = 256, CustomerUser;
            // composites such as CustomerRoles are written as their members.
            var arr = Convert.ToString((int)Convert.ChangeType(value, typeof(int)), 2)
                            .Reverse()
                            .Select((c, i) => new { C = c, I = i })
                            .Where(v => v.C != '0')
                            .Select(v => "1" + new string('0', v.I))
                            .Select(v => Enum.Parse(typeof(TEnum), Convert.ToInt32(v, 2).ToString()))
                            .Select(v => v.ToString())
                            .ToArray();

            serializer.Serialize(writer, arr);
        }
    }
}
