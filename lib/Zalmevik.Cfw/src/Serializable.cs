using System;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// The base of every value a PersistentCacheDictionary keeps: such values are written to the
    /// cache files with the binary formatter, so each derived class is [Serializable] and has a
    /// parameterless constructor.
    /// </summary>
    [Serializable]
    public abstract class Serializable
    {
    }
}
