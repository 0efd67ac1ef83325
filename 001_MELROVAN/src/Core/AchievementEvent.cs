namespace MELROVAN.Core;

/// <summary>
/// What a market reports to its achievement observer.
/// </summary>
public enum AchievementEvent
{
    Opened,
    Settled,
    Purchased,
    Quote,
    FundsChanged
}
