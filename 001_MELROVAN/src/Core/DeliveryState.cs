/*
 * Tracks which delivery platform slot holds each item, and writes platform reserves to a binary
 * stream and reads them back. DeliveryState keeps the same bindings in three indexes: by item id,
 * by platform-token-and-slot key, and a sorted list for the warper item, which may sit in several
 * slots. Assign keeps the three in step and uses CanAssign as its gate. Import checks every field,
 * throws InvalidDataException on bad data and rebuilds only the platform list, so bindings start
 * empty. DeliveryTransfers moves items between an inventory and a market balance, and
 * ExchangeAmounts works out an affordable exchange quantity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;

namespace MELROVAN.Core
{
    /// <summary>
    /// One item id placed in one slot of one platform; DeliveryState stores the same instance in
    /// several indexes, so removing it means removing it from each.
    /// </summary>
    public sealed class DeliveryBinding
    {
        public readonly DeliveryPlatform Platform;

        public readonly int Slot;

        public readonly int ItemId;

        public DeliveryBinding(DeliveryPlatform platform, int slot, int itemId)
        {
            Platform = platform;
            Slot = slot;
            ItemId = itemId;
        }
    }

    public sealed class DeliveryState
    {
        private const int WarperItemId = DeliveryBuildings.Warper;

        /// <summary>
        /// Valid slots are 0 to 31.
        /// </summary>
        private const int SlotCount = 32;

        /// <summary>
        /// Item ids must be below this; 0 means an empty slot.
        /// </summary>
        private const int ItemIdLimit = 12000;

        /// <summary>
        /// Import rejects a stream that starts with any other version number.
        /// </summary>
        private const int FormatVersion = 2;

        /// <summary>
        /// Upper bound on the platform count that Import accepts.
        /// </summary>
        private const int PlatformLimit = 8192;

        /// <summary>
        /// Upper bound on the reserve entries per platform that Import accepts.
        /// </summary>
        private const int ReserveLimit = 256;

        public readonly List<DeliveryPlatform> Platforms = new List<DeliveryPlatform>();

        /// <summary>
        /// Each non-warper item maps to at most one binding; item 0 is never stored because Assign
        /// returns before adding it.
        /// </summary>
        private readonly Dictionary<int, DeliveryBinding> _items = new Dictionary<int, DeliveryBinding>();

        /// <summary>
        /// Holds every binding, warpers included, keyed as the platform Token, a colon and the slot
        /// number, for example the token followed by ":7".
        /// </summary>
        private readonly Dictionary<string, DeliveryBinding> _slots = new Dictionary<string, DeliveryBinding>();

        /// <summary>
        /// Sorted by planet, then entity, then slot, so FindBinding returns the first non-orphaned
        /// warper in that order.
        /// </summary>
        private readonly List<DeliveryBinding> _warpers = new List<DeliveryBinding>();

        /// <summary>
        /// Returns null for unbound items and for bindings whose platform is orphaned, so an item
        /// held on an orphaned platform counts as free to assign elsewhere.
        /// </summary>
        public DeliveryBinding FindBinding(int itemId)
        {
            DeliveryBinding binding;
            if (itemId == WarperItemId)
                binding = _warpers.FirstOrDefault(candidate => !candidate.Platform.Orphaned);
            else
                _items.TryGetValue(itemId, out binding);
            return binding == null || binding.Platform.Orphaned ? null : binding;
        }

        /// <summary>
        /// Item 0 clears a slot, on an orphaned platform too, and the warper id may repeat, so both
        /// skip the uniqueness check; any other item passes only if unbound or already bound to this
        /// same slot.
        /// </summary>
        public bool CanAssign(DeliveryPlatform platform, int slot, int itemId)
        {
            // The platform must be a tower and must not be orphaned unless the slot is being
            // cleared, the slot must be 0 to 31 and the item must be 0 to 11999.
            if (platform == null || (platform.Orphaned && itemId != 0) || !DeliveryBuildings.IsTower(platform.ProtoId) ||
                slot < 0 || slot >= SlotCount || itemId < 0 ||
                itemId >= ItemIdLimit)
                return false;
            var existing = FindBinding(itemId);
            return itemId == WarperItemId ? true :
                itemId == 0 ? true :
                existing == null || (existing.Platform == platform && existing.Slot == slot);
        }

        public void Assign(DeliveryPlatform platform, int slot, int itemId)
        {
            if (!CanAssign(platform, slot, itemId))
                throw new InvalidOperationException("该物品已在其它交付槽位中设置。");
            // Same key format that Release and the stale cleanup below rebuild.
            var slotKey = platform.Token + ":" + slot.ToString();
            DeliveryBinding oldBinding;
            // Whatever the slot held before is removed from every index first, so each slot
            // carries at most one item.
            if (_slots.TryGetValue(slotKey, out oldBinding))
            {
                _slots.Remove(slotKey);
                if (oldBinding.ItemId == WarperItemId)
                    _warpers.Remove(oldBinding);
                else
                    _items.Remove(oldBinding.ItemId);
            }
            // Item 0 only clears the slot and adds nothing.
            if (itemId == 0) return;
            var binding = new DeliveryBinding(platform, slot, itemId);
            _slots.Add(slotKey, binding);
            if (itemId == WarperItemId)
            {
                _warpers.Add(binding);
                // Re-sorting after each add keeps FindBinding's choice of warper stable, whatever
                // order the slots were assigned in.
                _warpers.Sort((a, b) =>
                {
                    var comparison = a.Platform.PlanetId.CompareTo(b.Platform.PlanetId);
                    if (comparison == 0) comparison = a.Platform.EntityId.CompareTo(b.Platform.EntityId);
                    return comparison == 0 ? a.Slot.CompareTo(b.Slot) : comparison;
                });
            }
            else
            {
                // A stale binding of this item on an orphaned platform gives up its slot entry too.
                DeliveryBinding stale;
                if (_items.TryGetValue(itemId, out stale))
                    _slots.Remove(stale.Platform.Token + ":" + stale.Slot.ToString());
                // Replaces the stale entry, so each item keeps one binding.
                _items[itemId] = binding;
            }
        }

        /// <summary>
        /// Clears the bindings only; the Platforms list and its reserves are kept.
        /// </summary>
        public void ResetBindings()
        {
            _items.Clear();
            _slots.Clear();
            _warpers.Clear();
        }

        public void Release(DeliveryPlatform platform)
        {
            // ToArray takes a snapshot first, because Assign removes entries from _slots and
            // changing a dictionary while enumerating it throws.
            foreach (var binding in _slots.Values.Where(candidate => candidate.Platform == platform).ToArray())
                Assign(platform, binding.Slot, 0);
        }

        /// <summary>
        /// Writes the version, the platform count, then for each platform its token, ids, position,
        /// orphan flag and reserve entries. Entries are sorted by item id, so the same state always
        /// gives the same bytes.
        /// </summary>
        public void Export(BinaryWriter writer)
        {
            writer.Write(FormatVersion);
            writer.Write(Platforms.Count);
            foreach (var platform in Platforms)
            {
                writer.Write(platform.Token);
                writer.Write(platform.PlanetId);
                writer.Write(platform.EntityId);
                writer.Write(platform.ProtoId);
                writer.Write(platform.X);
                writer.Write(platform.Y);
                writer.Write(platform.Z);
                writer.Write(platform.Orphaned);
                writer.Write(platform.Reserve.Count);
                foreach (var stock in platform.Reserve.OrderBy(pair => pair.Key))
                {
                    writer.Write(stock.Key);
                    WriteNumber(writer, stock.Value.Count);
                    WriteNumber(writer, stock.Value.Inc);
                }
            }
        }

        public static DeliveryState Import(BinaryReader reader)
        {
            if (reader.ReadInt32() != FormatVersion)
                throw new InvalidDataException("交付库存版本无效，请使用本版新存档。");
            var state = new DeliveryState();
            var count = reader.ReadInt32();
            if (count < 0 || count > PlatformLimit)
                throw new InvalidDataException("交付平台数量无效。");
            var tokens = new HashSet<string>();
            // Only live platforms must have a unique planet:entity pair, so an orphaned record may
            // share its entity with a live one.
            var entities = new HashSet<string>();
            for (var index = 0; index < count; index++)
            {
                var platform = new DeliveryPlatform
                {
                    Token = ReadToken(reader, false),
                    PlanetId = reader.ReadInt32(),
                    EntityId = reader.ReadInt32(),
                    ProtoId = reader.ReadInt32(),
                    X = reader.ReadSingle(),
                    Y = reader.ReadSingle(),
                    Z = reader.ReadSingle(),
                    Orphaned = ReadFlag(reader)
                };
                if (!tokens.Add(platform.Token) || platform.PlanetId <= 0 || platform.EntityId <= 0 ||
                    !DeliveryBuildings.Contains(platform.ProtoId) || float.IsNaN(platform.X) ||
                    float.IsInfinity(platform.X) || float.IsNaN(platform.Y) || float.IsInfinity(platform.Y) ||
                    float.IsNaN(platform.Z) || float.IsInfinity(platform.Z))
                    throw new InvalidDataException("交付平台身份无效。");
                if (!platform.Orphaned && !entities.Add(platform.PlanetId + ":" + platform.EntityId))
                    throw new InvalidDataException("交付平台实体重复。");
                var slotCount = reader.ReadInt32();
                if (slotCount < 0 || slotCount > ReserveLimit)
                    throw new InvalidDataException("交付物品数量无效。");
                for (var slot = 0; slot < slotCount; slot++)
                {
                    var itemId = reader.ReadInt32();
                    var stock = new DeliveryStock { Count = ReadNumber(reader), Inc = ReadNumber(reader) };
                    // Inc may be at most ten times Count: a Count of 5 allows an Inc of up to 50.
                    if (itemId <= 0 || itemId >= ItemIdLimit ||
                        platform.Reserve.ContainsKey(itemId) || stock.Inc > stock.Count * 10)
                        throw new InvalidDataException("交付库存无效。");
                    platform.Reserve.Add(itemId, stock);
                }
                state.Platforms.Add(platform);
            }
            return state;
        }

        /// <summary>
        /// BinaryWriter.Write(string) prefixes a 7-bit encoded length, which is a single byte for
        /// the 32-character tokens, so one ReadByte reads it. Bytes must be ASCII 0-9 or a-f. With
        /// empty set, a zero length returns an empty string; Import passes false.
        /// </summary>
        private static string ReadToken(BinaryReader reader, bool empty)
        {
            var length = reader.ReadByte();
            if (empty && length == 0) return "";
            if (length != 32) throw new InvalidDataException("交付标识无效。");
            var bytes = reader.ReadBytes(length);
            if (bytes.Length != length || bytes.Any(value => (value < 48 || value > 57) &&
                (value < 97 || value > 102)))
                throw new InvalidDataException("交付标识无效。");
            return Encoding.ASCII.GetString(bytes);
        }

        /// <summary>
        /// BinaryWriter.Write(bool) writes one byte, so only 0 or 1 is accepted.
        /// </summary>
        private static bool ReadFlag(BinaryReader reader)
        {
            var value = reader.ReadByte();
            if (value > 1) throw new InvalidDataException("交付状态无效。");
            return value == 1;
        }

        /// <summary>
        /// Writes an Int32 byte count, then the two's-complement little-endian bytes from
        /// ToByteArray; zero is written as one byte.
        /// </summary>
        private static void WriteNumber(BinaryWriter writer, BigInteger number)
        {
            var bytes = number.ToByteArray();
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static BigInteger ReadNumber(BinaryReader reader)
        {
            // The 1 to 4096 byte range matches WriteNumber, which never writes fewer than one
            // byte.
            var length = reader.ReadInt32();
            if (length < 1 || length > 4096) throw new InvalidDataException("交付数量编码无效。");
            var bytes = reader.ReadBytes(length);
            // A stream that ends early is reported as truncated rather than decoded from fewer
            // bytes.
            if (bytes.Length != length) throw new EndOfStreamException();
            var number = new BigInteger(bytes);
            if (number.Sign < 0) throw new InvalidDataException("交付数量不能为负。");
            return number;
        }
    }

    public static class DeliveryTransfers
    {
        /// <summary>
        /// Moves items from the platform into the market balance and returns the number actually
        /// removed, which is what gets credited. Throws when the item is the building coin, when
        /// fewer than requested are available, or when any stock there carries Inc.
        /// </summary>
        public static int Deposit(MarginMarket market, IDeliveryInventory inventory, int requested)
        {
            if (requested <= 0 || market.State.ItemId == MarketCatalog.BuildingCoin)
                throw new InvalidOperationException("存入数量或物品无效。");
            var available = inventory.Read(market.State.ItemId);
            if (available.Count < requested) throw new InvalidOperationException("平台可用物品不足。");
            if (available.Inc > 0) throw new InvalidOperationException("请先取出平台内已喷涂的同类物品。");
            var nextBalance = market.State.Balance + requested;
            // checked makes an overflowing total throw OverflowException before any item leaves
            // the inventory.
            var nextDeposits = checked(market.State.TotalDeposited + requested);
            if (nextBalance < 0M || nextDeposits < 0) throw new OverflowException();
            int inc;
            var removed = inventory.Remove(market.State.ItemId, requested, out inc);
            if (removed <= 0) throw new InvalidOperationException("平台库存已变化，请重新存入。");
            market.Deposit(removed);
            return removed;
        }

        /// <summary>
        /// Moves items from the market balance back to the platform. The balance must cover the
        /// full request, but only the number the inventory actually takes is debited.
        /// </summary>
        public static int Withdraw(MarginMarket market, IDeliveryInventory inventory, int requested)
        {
            if (requested <= 0 || market.State.ItemId == MarketCatalog.BuildingCoin ||
                market.State.Balance < requested)
                throw new InvalidOperationException("可用余额或提取数量无效。");
            // Checked before the inventory changes, so an overflow leaves both sides untouched.
            if (checked(market.State.TotalWithdrawn + requested) < 0L) throw new OverflowException();
            var added = inventory.Add(market.State.ItemId, requested, 0);
            if (added <= 0) throw new InvalidOperationException("平台未设置该物品槽。");
            market.Withdraw(added);
            return added;
        }
    }

    public static class ExchangeAmounts
    {
        /// <summary>
        /// Largest quantity whose cost plus fee fits the balance, but never below owned. Example:
        /// balance 1000, unit 30, fee 0.1 gives 1000 / 33 ≈ 30.3, floored to 30; if Cost plus Fee
        /// for 30 exceeds 1000, the answer becomes 29.
        /// </summary>
        public static int Maximum(decimal balance, long unitValue, decimal feeRate, int owned)
        {
            if (unitValue <= 0 || feeRate < 0 || feeRate >= 1 || owned < 0 || balance < 0)
                throw new InvalidOperationException("兑换数量无效。");
            // Bound the initial estimate before converting it back to an integer.  The
            // post-check below still enforces the final cost-plus-fee exactly.
            var approximate = decimal.Floor(balance / (unitValue * (1M + feeRate)));
            // The cap keeps the quantity within int and keeps unitValue times the quantity within
            // long.
            var ceiling = (int)Math.Min(int.MaxValue,
                Math.Min(long.MaxValue / unitValue, approximate));
            if (ceiling > 0)
            {
                var cost = BuildingExchangeRules.Cost(unitValue, ceiling);
                if (cost + BuildingExchangeRules.Fee(cost, feeRate) > balance) ceiling--;
            }
            return Math.Max(ceiling, owned);
        }
    }
}
