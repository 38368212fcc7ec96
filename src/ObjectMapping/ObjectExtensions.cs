/*
 * Copies property values from one object onto another, matching properties by name through
 * reflection, and skips any pair that cannot be written or whose types do not fit.
 */
using System;
using System.Linq;
using System.Reflection;

namespace ObjectMapping
{
    public static class ObjectExtensions
    {
        public static void CopyPropertiesTo(this object source, object target)
        {
            // A null on either side throws a plain Exception rather than copying nothing.
            if (source == null || target == null)
            {
                throw new Exception("Source or/and Destination Objects are null");
            }
            var targetType = target.GetType();
            // A pair is kept when the target has a same-named property whose setter exists, is not
            // private and is not static, and whose type accepts the source type: an int source
            // copies into an object target, but an object source is skipped for an int target.
            foreach (var item in source.GetType().GetProperties().Select(n => new { srcProp = n, targetProperty = targetType.GetProperty(n.Name) }).Where(pair => pair.srcProp.CanRead && pair.targetProperty != null &&
            pair.targetProperty.GetSetMethod(true) != null &&
            !pair.targetProperty.GetSetMethod(true).IsPrivate &&
            (pair.targetProperty.GetSetMethod(true).Attributes & MethodAttributes.Static) == 0
            && pair.targetProperty.PropertyType.IsAssignableFrom(pair.srcProp.PropertyType)).Select(n => new { sourceProperty = n.srcProp, targetProperty = n.targetProperty }))
            {
                item.targetProperty.SetValue(target, item.sourceProperty.GetValue(source, null), null);
            }
        }
    }
}
