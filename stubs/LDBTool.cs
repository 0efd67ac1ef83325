// A small working replacement for LDBTool, the data mod that adds prototypes to the game's
// tables: PostAddProto puts a proto into its LDB table at once; the host's data load runs
// PostAddDataAction, then EditDataAction for every proto of every table. Used only to build and
// run here.
using System;

namespace xiaoye97
{
    public static class LDBTool
    {
        public static Action PostAddDataAction;
        public static Action<Proto> EditDataAction;

        public static void PostAddProto(Proto proto)
        {
            if (proto is ItemProto item) LDB.items.Add(item);
            else if (proto is RecipeProto recipe) LDB.recipes.Add(recipe);
            else if (proto is TechProto tech) LDB.techs.Add(tech);
            else throw new ArgumentException("Unknown prototype table: " + proto);
        }
    }
}
