/*
 * Maps application-setting property types to ApplicationSettingValueType and converts incoming
 * JSON values back to .NET values. The two methods are meant to be used as a pair: ToValueType
 * picks the category from the property's CLR type, and CastValue turns a JsonElement into the
 * matching kind of object for that category.
 */
using System.Text.Json;
using Newtonsoft.Json;
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Enums
{
    public static class AppSettingsValueTypeMappingExtensions
    {
        public static ApplicationSettingValueType ToValueType(this Type type, bool isPassword = false)
        {
            // This check must come first because GetTypeCode on an enum returns the code of its
            // underlying type; without it, an int-based enum would map to Numeric.
            if (type.IsEnum) return ApplicationSettingValueType.Enum;

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    return ApplicationSettingValueType.Boolean;
                case TypeCode.Int32:
                    return ApplicationSettingValueType.Numeric;
                // Only List<string> is accepted here. Any other type with TypeCode.Object throws,
                // including a nullable int such as int?, which has TypeCode.Object.
                case TypeCode.Object:
                    if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && type.GenericTypeArguments[0].UnderlyingSystemType == typeof(string))
                    {
                        return ApplicationSettingValueType.List;
                    }
                    throw new NotImplementedException("Unspecified application-settings property-type");
            }

            // Only reached for type codes other than Boolean, Int32 and Object, such as String. A
            // string property gives Password when isPassword is true and Alphanumeric otherwise.
            if (isPassword)
            {
                return ApplicationSettingValueType.Password;
            }

            return ApplicationSettingValueType.Alphanumeric;
        }
        
        /// <summary>
        /// Numeric and Enum accept a JSON number or a numeric string, so 5 and "5" both give 5,
        /// while "abc" makes int.Parse throw. Boolean requires a JSON true or false. List
        /// deserialises the raw JSON, such as ["a","b"], with Newtonsoft.Json. Every other type
        /// returns GetString, which gives null for JSON null.
        /// </summary>
        public static object CastValue(this JsonElement valueElem, ApplicationSettingValueType valueType) =>
            valueType switch
            {
                ApplicationSettingValueType.Numeric or
                ApplicationSettingValueType.Enum => valueElem.ValueKind == JsonValueKind.Number ? valueElem.GetInt32() : int.Parse(valueElem.GetString()),
                ApplicationSettingValueType.Boolean => valueElem.GetBoolean(),
                ApplicationSettingValueType.List => JsonConvert.DeserializeObject<List<string>>(valueElem.GetRawText()),
                _ => valueElem.GetString()
            };
    }

    
}
