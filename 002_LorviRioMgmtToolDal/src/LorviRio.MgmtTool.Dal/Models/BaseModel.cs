/*
 * Generic base for int-keyed entities with creation and update timestamps, plus reflection-based
 * copy and clone helpers. CopyFrom and ClearNavigationProperties both walk the runtime type's
 * public properties. IsPrimitive decides whether a property holds a scalar value or a navigation
 * reference, and IsNotMapped detects NotMappedAttribute. ClonePrimitives builds on a shallow
 * MemberwiseClone and then clears the clone's mapped navigation properties, so the copy keeps
 * scalar values but drops references into the object graph.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Reflection;

namespace LorviRio.MgmtTool.Dal.Models
{
    public abstract class BaseModel<TEntity> : ICloneable, IBaseModel
    {
        public int Id { get; set; }
        public DateTime CreatedAt { get; set; }

        public DateTime? UpdatedAt { get; set; }

        public virtual object Clone()
        {
            return MemberwiseClone();
        }

        public T ClonePrimitives<T>() where T : BaseModel<TEntity>
        {
            // The cast needs T to be the runtime type of this object or a base of it, otherwise it
            // throws InvalidCastException.
            var clone = (T)Clone();
            clone.ClearNavigationProperties(false);
            return clone;
        }
        
        public void CopyFrom(TEntity source)
        {
            var properties = GetType().GetProperties();
            foreach(var prop in properties)
            {
                // Copies only mapped, writable scalar properties, so navigation properties and
                // collections on this object are left as they were.
                if (!IsNotMapped(prop) && IsPrimitive(prop.PropertyType) && prop.CanWrite)
                {
                    prop.SetValue(this, prop.GetValue(source));
                }
            }
        }

        public void ClearNavigationProperties(bool clearUnmapped = false)
        {
            var properties = GetType().GetProperties();
            foreach (var prop in properties)
            {
                // Nullable value types count as primitive because IsPrimitive checks generic
                // arguments: int? and DateTime? keep their values. A collection such as
                // ICollection<DeviceMetaTag> does not count as primitive and is cleared.
                if (!IsPrimitive(prop.PropertyType))
                {
                    if (!IsNotMapped(prop) || clearUnmapped)
                    {
                        prop.SetValue(this, null);
                    }
                }
            }
        }

        private static bool IsNotMapped(PropertyInfo propertyInfo)
        {
            return propertyInfo.GetCustomAttributes(typeof(NotMappedAttribute), false).Any();
        }

        private static bool IsPrimitive(Type t)
        {
            // Example: string, Guid and enums return true directly; int? returns true through its
            // argument int; a List<string> also returns true because of its argument; a DeviceType
            // reference returns false.
            return (t.IsPrimitive && t.IsValueType) || (t == typeof(decimal)) ||
                    (t == typeof(string) || (t == typeof(DateTime)) ||
                     (t == typeof(TimeSpan) || (t.IsEnum) || (t == typeof(Guid))) ||
                        (t.GetGenericArguments().Any(x => IsPrimitive(x))));
        }
    }
}
