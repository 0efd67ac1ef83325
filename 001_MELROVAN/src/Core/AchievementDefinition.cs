/*
 * Immutable record pairing an achievement id with its display name and description, set only by
 * the constructor.
 */
namespace MELROVAN.Core {
    public sealed class AchievementDefinition {
        public readonly AchievementId Id;
        public readonly string Name;
        public readonly string Description;

        public AchievementDefinition(AchievementId id, string name, string description) {
            Id = id; Name = name; Description = description;
        }
    }
}
