// Stand-in for the side-save mod's interface: a plugin that implements it has its data written
// beside each game save, read back on load, and is told when a save has none. Used only to build
// and run here.
using System.IO;

namespace crecheng.DSPModSave
{
    public interface IModCanSave
    {
        void Export(BinaryWriter w);
        void Import(BinaryReader r);
        void IntoOtherSave();
    }
}
