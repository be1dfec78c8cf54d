// Stand-in for the outside PSLib library, written from its one caller (BasicDevice.RemoveAllHandlers):
// it clears every event's handlers on an object.
using System;
using System.Reflection;

namespace PSLib
{
    public static class cEventHelper
    {
        /// <summary>
        /// Sets the backing field of every field-like event of the object to null, for the events
        /// its own class declares and those of each base class.
        /// </summary>
        public static void RemoveAllEventHandlers(object target)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                foreach (EventInfo eventInfo in type.GetEvents(flags))
                {
                    FieldInfo field = type.GetField(eventInfo.Name, flags);
                    if (field != null && typeof(Delegate).IsAssignableFrom(field.FieldType))
                    {
                        field.SetValue(target, null);
                    }
                }
            }
        }
    }
}
