// Stand-in for the maker's library Talrenia.Common: only the members this project calls.
namespace Talrenia.Common.Helpers;

public static class Reflection
{
    public static void ReflectionCopy(object source, object destination, params string[] skipFields)
    {
        foreach (var property in source.GetType().GetProperties())
        {
            var target = destination.GetType().GetProperty(property.Name);
            if (!skipFields.Contains(property.Name) && property.CanRead && target != null && target.CanWrite && target.PropertyType.IsAssignableFrom(property.PropertyType))
            {
                target.SetValue(destination, property.GetValue(source));
            }
        }
    }
}
