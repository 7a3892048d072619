using System.Reflection;

namespace LorviRio.MgmtTool.Dal.Extensions;

public static class EnumExtensions
{
    /// <summary>
    /// Returns the attributes of type <typeparamref name="T"/> set on the given enum member (empty if there are none)
    /// </summary>
    public static T[] GetAttributes<T>(this Enum value) where T : Attribute
    {
        var field = value.GetType().GetField(value.ToString());
        return field == null ? Array.Empty<T>() : field.GetCustomAttributes<T>(false).ToArray();
    }
}
