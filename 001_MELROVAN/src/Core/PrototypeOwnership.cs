using System;

namespace MELROVAN.Core;

// Prototype ids are whole-game data.  Publish object identity in the current
// .NET domain.
public static class PrototypeOwnership
{
    /// <summary>
    /// The key is versioned and namespaced so that separate copies of the add-on in one domain
    /// share ownership records.
    /// </summary>
    private static string Key(string kind, int id) => "MELROVAN.PrototypeOwner.v1." + kind + "." + id;
    public static void Mark(string kind, int id, object prototype)
    {
        if (prototype == null) throw new ArgumentNullException(nameof(prototype));
        AppDomain.CurrentDomain.SetData(Key(kind, id), prototype);
    }

    /// <summary>
    /// Uses reference equality, so an equal but different prototype object is not owned.
    /// </summary>
    public static bool Owns(string kind, int id, object? prototype)
        => prototype != null && AppDomain.CurrentDomain.GetData(Key(kind, id)) == prototype;
}
