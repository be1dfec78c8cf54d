namespace MelroLix.PhoneObjects
{
    /// <summary>
    /// Base of every object synchronized from the phone.
    /// </summary>
    public abstract class Cloneable
    {
    }
}
