/*
 * Builds trade research state, counting a tech as unlocked only when game data exists, it is
 * owned, and history unlocked it.
 */
using MELROVAN.Core;

namespace MELROVAN.Runtime {
    internal static class ResearchProgression {
        internal static TradeResearchState Read() => TradeResearch.Read(id =>
            GameMain.data != null && GameMain.history != null && LDB.techs != null &&
            PrototypeOwnership.Owns("tech", id, LDB.techs.Select(id)) &&
            GameMain.history.TechUnlocked(id));
    }
}
