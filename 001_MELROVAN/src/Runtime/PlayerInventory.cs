/*
 * Moves items between the player and a market's balance, and exchanges buildings against the
 * building-coin wallet. Each transfer checks quantity, player, stock, balance and overflow before
 * the inventory changes, then records on the market only the amount actually moved. Sand skips the
 * package and goes through the player's sand counter.
 */
using System;
using System.Numerics;

namespace MELROVAN.Runtime {
    internal static class PlayerInventory {
        /// <summary>
        /// Sand lives in the player's sand counter, not the package, so each transfer branches on
        /// this id.
        /// </summary>
        const int SandItemId = 1099;

        public static int Count(int itemId) {
            var player = GameMain.mainPlayer;
            // Sand is clamped to 0..int.MaxValue for the int result; Available returns the full
            // non-negative amount.
            if (itemId == SandItemId) return player == null ? 0 : (int)Math.Min(int.MaxValue, Math.Max(0, player.sandCount));
            return player != null && player.package != null ? player.package.GetItemCount(itemId) : 0;
        }
        public static BigInteger Available(int itemId) {
            if (itemId != SandItemId) return Count(itemId);
            return new BigInteger(GameMain.mainPlayer == null ? 0 : Math.Max(0, GameMain.mainPlayer.sandCount));
        }
        /// <summary>
        /// Refuses building coins and sprayed copies, then credits only what TakeItem actually
        /// removed.
        /// </summary>
        public static string Deposit(Core.MarginMarket market, int requested) {
            if (market.State.ItemId == Core.MarketCatalog.BuildingCoin)
                throw new InvalidOperationException("请在建筑兑换中获取建筑币。");
            if (market.State.ItemId == SandItemId) return TransferSand(market, requested, true);
            ValidateQuantity(requested);
            var player = GameMain.mainPlayer;
            if (player == null || player.package == null) throw new InvalidOperationException("背包尚未准备好。");
            int inc;
            // Sprayed copies are reported through inc; they are refused rather than
            // silently mixed into the deposit.
            if (player.package.GetItemCount(market.State.ItemId, out inc) < requested) throw new InvalidOperationException("背包物品不足。");
            if (inc > 0) throw new InvalidOperationException("请先移出背包中已喷涂的同类物品。");

            // checked arithmetic throws OverflowException before the package is touched, so a
            // failed deposit removes nothing.
            decimal nextBalance = checked(market.State.Balance + requested);
            long nextDeposit = checked(market.State.TotalDeposited + requested);
            if (nextBalance < 0 || nextDeposit < 0) throw new OverflowException();
            int discarded;
            int removed = player.package.TakeItem(market.State.ItemId, requested, out discarded);
            if (removed <= 0) throw new InvalidOperationException("背包未移出物品，入库取消。");
            // Credited with removed, not requested, so the balance matches what left the package.
            market.Deposit(removed);
            return "已存入 " + removed + " " + market.Unit + "。";
        }
        public static string Withdraw(Core.MarginMarket market, int requested) {
            if (market.State.ItemId == Core.MarketCatalog.BuildingCoin)
                throw new InvalidOperationException("请在建筑兑换中使用建筑币。");
            if (market.State.ItemId == SandItemId) return TransferSand(market, requested, false);
            ValidateQuantity(requested);
            var player = GameMain.mainPlayer;
            if (player == null || player.package == null) throw new InvalidOperationException("背包尚未准备好。");
            // Balance and the withdrawn total are checked before items are added, so a refusal
            // leaves the package unchanged.
            if (market.State.Balance < requested) throw new InvalidOperationException("可用余额不足。");
            if (checked(market.State.TotalWithdrawn + requested) < 0) throw new OverflowException();
            int discarded;
            // A partial add is allowed; added may be smaller than requested when the package fills
            // up.
            int added = player.package.AddItemStacked(market.State.ItemId, requested, 0, out discarded);
            if (added <= 0) throw new InvalidOperationException("背包已满。");
            // Only the added amount is debited: requesting 500 when 300 fit debits 300 and reports
            // the capacity message.
            market.Withdraw(added);
            player.NotifyPackageAddItem(market.State.ItemId, added, 0);
            return added == requested ? "已提取 " + added + " " + market.Unit + "。" : "背包容量不足，已提取 " + added + " " + market.Unit + "。";
        }
        /// <summary>
        /// Validates the exchange at the requested quantity, then settles cost and fee for the
        /// quantity actually added: request 10, 6 fit, settle for 6.
        /// </summary>
        public static string BuyBuilding(Core.MarginMarket wallet, int itemId, int quantity, long unitValue, decimal feeRate = 0.10m) {
            RequireCurrency(wallet);
            var cost = Core.BuildingExchangeRules.Cost(unitValue, quantity);
            wallet.ValidateExchange(cost, Core.BuildingExchangeRules.Fee(cost, feeRate), true);
            var player = GameMain.mainPlayer;
            if (player == null || player.package == null) throw new InvalidOperationException("背包尚未准备好。");
            int discarded;
            int added = player.package.AddItemStacked(itemId, quantity, 0, out discarded);
            if (added <= 0) throw new InvalidOperationException("背包已满。");
            var finalCost = Core.BuildingExchangeRules.Cost(unitValue, added);
            var finalFee = Core.BuildingExchangeRules.Fee(finalCost, feeRate);
            wallet.SettleExchange(finalCost, finalFee, true);
            wallet.NotifyBuildingPurchase(itemId, added);
            player.NotifyPackageAddItem(itemId, added, 0);
            return "已兑换 " + added + " 件物品，使用 " + (finalCost + finalFee).ToString("0.00") + " 建筑币。";
        }
        /// <summary>
        /// Validates at the requested quantity and checks stock and spraying before taking items;
        /// the wallet is settled for the quantity actually removed, and the message reports cost
        /// minus fee.
        /// </summary>
        public static string SellBuilding(Core.MarginMarket wallet, int itemId, int quantity, long unitValue, decimal feeRate = 0.10m) {
            RequireCurrency(wallet);
            var cost = Core.BuildingExchangeRules.Cost(unitValue, quantity);
            wallet.ValidateExchange(cost, Core.BuildingExchangeRules.Fee(cost, feeRate), false);
            var player = GameMain.mainPlayer;
            if (player == null || player.package == null) throw new InvalidOperationException("背包尚未准备好。");
            int inc;
            if (player.package.GetItemCount(itemId, out inc) < quantity) throw new InvalidOperationException("背包物品不足。");
            if (inc > 0) throw new InvalidOperationException("请先移出背包中已喷涂的同类物品。");
            int discarded;
            int removed = player.package.TakeItem(itemId, quantity, out discarded);
            if (removed <= 0) throw new InvalidOperationException("背包未移出物品。");
            var finalCost = Core.BuildingExchangeRules.Cost(unitValue, removed);
            var finalFee = Core.BuildingExchangeRules.Fee(finalCost, feeRate);
            wallet.SettleExchange(finalCost, finalFee, false);
            return "已换得 " + (finalCost - finalFee).ToString("0.00") + " 建筑币。";
        }
        /// <summary>
        /// Deposits need enough sand, and withdrawals need enough balance and are capped so the
        /// counter stays within long: with the counter at long.MaxValue - 5, requesting 10 moves 5.
        /// </summary>
        private static string TransferSand(Core.MarginMarket market, int requested, bool deposit) {
            ValidateQuantity(requested);
            var player = GameMain.mainPlayer;
            if (player == null) throw new InvalidOperationException("沙土尚未准备好。");
            long current = player.sandCount;
            if (current < 0) throw new InvalidOperationException("沙土数量无效。");
            if (deposit && current < requested) throw new InvalidOperationException("沙土不足。");
            if (!deposit && market.State.Balance < requested) throw new InvalidOperationException("可用余额不足。");
            int moved = deposit ? requested : (int)Math.Min(requested, long.MaxValue - current);
            if (moved <= 0) throw new InvalidOperationException("沙土数量已达上限。");
            decimal nextBalance = deposit ? market.State.Balance + moved : market.State.Balance - moved;
            long nextTransfer = deposit ? checked(market.State.TotalDeposited + moved) : checked(market.State.TotalWithdrawn + moved);
            // These checks come before SetSandCount, so a failing transfer leaves sand and balance
            // unchanged.
            if (nextBalance < 0 || nextTransfer < 0) throw new OverflowException();
            player.SetSandCount(deposit ? current - moved : current + moved, ESandSource.Unknown);
            if (deposit) market.Deposit(moved); else market.Withdraw(moved);
            return "已" + (deposit ? "存入 " : "提取 ") + moved.ToString("N0") + " 沙土。";
        }
        /// <summary>
        /// Exchanges run only against the building-coin market.
        /// </summary>
        private static void RequireCurrency(Core.MarginMarket wallet) {
            if (wallet == null || wallet.State.ItemId != Core.MarketCatalog.BuildingCoin)
                throw new InvalidOperationException("兑换须使用建筑币账户。");
        }
        /// <summary>
        /// Zero and negative quantities are refused.
        /// </summary>
        private static void ValidateQuantity(int quantity) {
            if (quantity <= 0) throw new InvalidOperationException("数量必须是正整数。");
        }
    }
}
