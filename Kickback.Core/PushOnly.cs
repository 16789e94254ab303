namespace Kickback.Core
{
    /// <summary>Which way a contact can push; it cannot pull back that way beyond its preload.</summary>
    public enum PushOnly
    {
        /// <summary>Two-way: pushes and pulls on every axis, like a gripping hand.</summary>
        None,
        /// <summary>Pushes the gun forward (+X) only, like a shoulder.</summary>
        Forward,
        /// <summary>Pushes the gun up (+Y) only, like a bipod on the ground.</summary>
        Up,
    }
}
