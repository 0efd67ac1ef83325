/*
 * Keeps one trading account (market book, delivery state, achievements) in memory and binds it to
 * a running game by GameData reference, world creation ticks and galaxy seed. Import parses
 * side-save bytes into a pending snapshot, and IntoOtherSave requests a fresh zero-balance
 * account. Tick applies either one once a game is present, and any identity or clock mismatch
 * moves the session to Locked. PreserveForReload caches the account with its world identity in
 * AppDomain data, which a later instance restores in its constructor. An owner token lets only the
 * newest instance act, and Export writes a new snapshot when Ready or the loaded bytes unchanged
 * when Locked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MELROVAN.Core;

namespace MELROVAN.Persistence {
    // Owns the in-memory account. Ordinary Dyson Sphere saves and new games do
    // not report slot context, so the account cannot be tied to a slot safely.
    internal sealed class MarketSession {
        /// <summary>
        /// Every snapshot starts with this marker and a version; ParseSnapshot rejects a different
        /// marker and any version outside 1 to SnapshotVersion.
        /// </summary>
        const int SnapshotMagic = 0x46584453;
        const int SnapshotVersion = 3;
        /// <summary>
        /// 4 * 1024 * 1024 = 4,194,304 bytes; ReadRemainingBounded refuses larger imports before
        /// any parsing happens.
        /// </summary>
        const int MaxSnapshotBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Both keys name AppDomain data slots, which outlive this instance, so a new MarketSession
        /// in the same process can pick up the cached account and see which instance owns it.
        /// </summary>
        const string CacheKey = "MELROVAN.MarketSession.Handoff.v1";
        const string OwnerKey = "MELROVAN.MarketSession.Owner.v1";
        /// <summary>
        /// Tick re-caches at least this often even without a new candle: a cache at tick 100 means
        /// the next forced cache is at tick 130.
        /// </summary>
        const long CacheIntervalTicks = 30;

        /// <summary>
        /// Uninitialized waits for a snapshot or a fresh account, Ready allows trading, and Locked
        /// blocks trading but can still save the loaded bytes.
        /// </summary>
        enum SessionMode { Uninitialized, Ready, Locked }
        /// <summary>
        /// Parsed side-save contents, held until the world identity and saved tick are checked
        /// against the running game.
        /// </summary>
        sealed class Snapshot {
            internal long CreationTicks;
            internal int GalaxySeed;
            internal long SavedTick;
            internal MarketBook Book;
            internal DeliveryState Delivery;
            internal TradingAchievementState Achievements;
        }

        /// <summary>
        /// New for each instance; the constructor publishes it under OwnerKey, so any earlier
        /// instance's OwnsHandoff turns false.
        /// </summary>
        readonly string _ownerToken;
        MarketBook _book;

        internal TradingAchievementState Achievements { get; private set; } = new TradingAchievementState();

        internal DeliveryState Delivery { get; private set; } = new DeliveryState();
        AchievementTracker _achievementTracker;
        SessionMode _mode;
        GameData _boundData;
        long _creationTicks;
        int _galaxySeed;
        /// <summary>
        /// Highest game tick seen while bound, or -1 before binding; a later tick below it counts
        /// as time going backwards.
        /// </summary>
        long _lastObservedTick = -1;
        /// <summary>
        /// Game tick of the last cache write; -1 forces a cache on the next ready Tick.
        /// </summary>
        long _lastCacheTick = -1;
        string _status;
        /// <summary>
        /// Bytes of the last imported or serialized snapshot; while Locked, Export writes exactly
        /// these.
        /// </summary>
        byte[] _originalPayload;
        /// <summary>
        /// Set by IntoOtherSave; the next Tick that finds a game builds a zero-balance account.
        /// </summary>
        bool _pendingFreshAccount;
        Snapshot _pendingSnapshot;

        /// <summary>
        /// Reads the previous handoff before claiming ownership, then restores from it. The tracker
        /// is built last because RestoreHandoffOnce replaces the book and achievements without
        /// rebuilding it.
        /// </summary>
        internal MarketSession() {
            var handoff = AppDomain.CurrentDomain.GetData(CacheKey) as object[];
            _ownerToken = Guid.NewGuid().ToString("N");
            AppDomain.CurrentDomain.SetData(OwnerKey, _ownerToken);
            _book = new MarketBook(false);
            _status = "账户尚未载入，请返回主菜单重新读取存档。";
            RestoreHandoffOnce(handoff);
            _achievementTracker = new AchievementTracker(_book, Achievements);
        }

        internal MarginMarket Market { get { return _book.Get(MarketCatalog.Copper); } }
        internal IReadOnlyList<MarginMarket> Markets {
            get { return _book.Markets; }
        }
        internal MarginMarket GetMarket(int itemId) {
            return _book.Get(itemId);
        }
        internal MarginMarket FindMarket(int itemId) {
            return _book.Find(itemId);
        }
        internal bool IsMarketEnabled(int itemId) {
            return _book.IsEnabled(itemId);
        }
        /// <summary>
        /// Persists only when access is allowed and the book reports that the rate actually
        /// changed.
        /// </summary>
        internal void SetTradingFeeRate(decimal rate) {
            if (CanAccessDelivery && _book.SetTradingFeeRate(rate)) PreserveForReload();
        }
        internal void SetResourceEnabled(int itemId, bool enabled) {
            if (!CanTrade) throw new InvalidOperationException("当前无法更改资源选择。");
            _book.SetResourceEnabled(itemId, enabled, GameMain.gameTick);
            _achievementTracker.AttachMarkets();
            PreserveForReload();
        }
        internal bool ClosePosition(int itemId) {
            if (!CanTrade || !_book.CloseMarket(itemId)) return false;
            PreserveForReload();
            return true;
        }
        internal bool AcknowledgeIntroduction() {
            if (!CanAccessDelivery || !_book.AcknowledgeIntroduction()) return false;
            PreserveForReload();
            return true;
        }
        /// <summary>
        /// Returns 0 without caching when trading is not allowed; otherwise it caches even if
        /// nothing closed.
        /// </summary>
        internal int CloseAllPositions() {
            if (!CanTrade) return 0;
            int closed = _book.CloseAll();
            PreserveForReload();
            return closed;
        }
        // Display remains independent of game time. Only confirmed interactive play
        // may change money or advance MELROVAN's game-tick market clock.
        internal bool CanTrade { get { return CanAccessDelivery && !GameMain.isPaused; } }
        /// <summary>
        /// All four checks must hold; unlike CanTrade, this ignores pause.
        /// </summary>
        internal bool CanAccessDelivery { get { return OwnsHandoff && _mode == SessionMode.Ready && IsBoundToCurrentGame() && GameMain.isRunning; } }
        /// <summary>
        /// A Locked session may still save, but only when it holds loaded bytes to write back
        /// unchanged.
        /// </summary>
        internal bool CanSave {
            get {
                if (!OwnsHandoff || !IsBoundToCurrentGame()) return false;
                return _mode == SessionMode.Ready || (_mode == SessionMode.Locked && _originalPayload != null);
            }
        }
        internal string Status { get { return _status; } }
        /// <summary>
        /// Ordinal match against the token in AppDomain data; only the most recently constructed
        /// instance matches.
        /// </summary>
        bool OwnsHandoff {
            get { return string.Equals(AppDomain.CurrentDomain.GetData(OwnerKey) as string, _ownerToken, StringComparison.Ordinal); }
        }

        /// <summary>
        /// Applies any pending fresh account or snapshot, checks binding and time, then advances
        /// the running markets and caches the account.
        /// </summary>
        internal void Tick() {
            if (!OwnsHandoff) return; // Stale instances of an old assembly never spend a live account.
            GameData currentData;
            long currentCreation;
            int currentSeed;
            // With no game present, drops any binding and, if one existed, clears the cached
            // handoff.
            if (!TryGetCurrentGame(out currentData, out currentCreation, out currentSeed)) {
                if (_mode == SessionMode.Ready) _status = "等待进入游戏；账户仅属于刚才载入的存档。";
                if (_boundData != null) {
                    _boundData = null;
                    // New Game can expose the same retained instance without
                    // raising a reliable slot event. Retire the cache instead of
                    // trying to infer whether that instance should rebind.
                    AppDomain.CurrentDomain.SetData(CacheKey, null);
                }
                return;
            }
            // A fresh account takes precedence; a pending snapshot is handled only when no fresh
            // account is pending.
            if (_pendingFreshAccount) {
                _book = new MarketBook(false);
                Delivery = new DeliveryState();
                Achievements = new TradingAchievementState();
                _achievementTracker = new AchievementTracker(_book, Achievements);
                Bind(currentData, currentCreation, currentSeed);
                _pendingFreshAccount = false;
                _originalPayload = null;
                _mode = SessionMode.Ready;
                _status = "";
            } else if (_pendingSnapshot != null) ValidateAndApplyPendingSnapshot(currentData, currentCreation, currentSeed);
            // A ready session whose world or clock no longer matches is locked rather than traded
            // on.
            if (_mode == SessionMode.Ready && !IsBoundToCurrentGame()) LockForCurrentGame("游戏会话或时间发生变化，请重新读取对应存档。");

            if (_mode != SessionMode.Ready) return;
            if (GameMain.gameTick < _lastObservedTick) {
                // Never treat a regression as time elapsed or cache a reversed account.
                LockForCurrentGame("检测到游戏时间回退，已停止交易；请重新读取存档。");
                return;
            }
            // Recorded before the pause check, so a paused game still moves the regression
            // baseline.
            _lastObservedTick = GameMain.gameTick;
            if (!GameMain.isRunning || GameMain.isPaused) {
                _status = "游戏已暂停，行情与交易暂停。";
                return;
            }

            bool changed = false;
            _achievementTracker.Initialize();
            foreach (MarginMarket market in _book.RunningMarkets) {
                // The last candle's tick before and after advancing (-1 with no history) shows
                // whether any candle was added.
                long before = market.History.Count == 0 ? -1 : market.History[market.History.Count - 1].GameTick;
                market.AdvanceTo(GameMain.gameTick);
                long after = market.History.Count == 0 ? -1 : market.History[market.History.Count - 1].GameTick;
                changed |= before != after;
            }
            _status = "";
            // Caches on a new candle, on the first ready Tick, or after 30 ticks: last cache at
            // 200, tick 229 skips, tick 230 caches.
            if (changed || _lastCacheTick < 0 || GameMain.gameTick - _lastCacheTick >= CacheIntervalTicks) PreserveForReload();
        }

        // Wire format v3 appends the achievement table to the existing market
        // and delivery payload. v1/v2 payloads remain readable.
        internal void Export(BinaryWriter writer) {
            if (writer == null) throw new ArgumentNullException("writer");
            // Ticks first so a pending snapshot is applied or rejected before CanSave is checked.
            Tick();
            if (!CanSave) throw new InvalidOperationException("MELROVAN account is not initialized; reload the save before saving.");
            // BinaryWriter.Write(byte[]) writes raw bytes with no length prefix; Import reads to
            // the end of the stream, so the layout round-trips.
            if (_mode == SessionMode.Locked) writer.Write(_originalPayload);
            else {
                byte[] payload = SerializeSnapshot(GameMain.gameTick);
                writer.Write(payload);
                // The written snapshot becomes the payload a later lock would preserve.
                _originalPayload = payload;
                PreserveForReload();
            }
        }

        internal void Import(BinaryReader reader) {
            if (!OwnsHandoff) return;
            // Clears prior pending state so a failed parse leaves nothing to apply later.
            _pendingFreshAccount = false;
            _pendingSnapshot = null;
            _originalPayload = null;
            try {
                if (reader == null) throw new InvalidDataException("读取器为空。");
                byte[] payload = ReadRemainingBounded(reader);
                // Kept before parsing, so even an unparseable payload can be written back once the
                // session locks.
                _originalPayload = payload;
                Snapshot snapshot = ParseSnapshot(payload);
                _pendingSnapshot = snapshot;
                _mode = SessionMode.Uninitialized;
                _status = "交易账户已读取，正在核对游戏快照。";
                GameData currentData;
                long currentCreation;
                int currentSeed;
                // Without a running game the snapshot stays pending until Tick sees one.
                if (TryGetCurrentGame(out currentData, out currentCreation, out currentSeed)) {
                    ValidateAndApplyPendingSnapshot(currentData, currentCreation, currentSeed);
                }
            } catch (Exception e) {
                // Any failure, including size or format errors, locks the session;
                // _originalPayload keeps the raw bytes if they were read.
                LockForCurrentGame("交易存档无法验证，已锁定交易：" + e.Message);
            }
            PreserveForReload();
        }

        /// <summary>
        /// For a save without account data: resets all state and marks a fresh account pending, and
        /// the Tick call creates it at once if a game is already running.
        /// </summary>
        internal void IntoOtherSave() {
            if (!OwnsHandoff) return;
            _book = new MarketBook(false);
            Delivery = new DeliveryState();
            Achievements = new TradingAchievementState();
            _achievementTracker = new AchievementTracker(_book, Achievements);
            _pendingSnapshot = null;
            _originalPayload = null;
            _pendingFreshAccount = true;
            _boundData = null;
            _mode = SessionMode.Uninitialized;
            _lastObservedTick = -1;
            _lastCacheTick = -1;
            _status = "该存档没有 MELROVAN 数据，等待建立零余额账户。";
            Tick();
            PreserveForReload();
        }

        /// <summary>
        /// Skipped for non-owners, without a game, or when a Ready session no longer matches the
        /// world. The cached tuple has nine entries in a fixed order, which RestoreHandoffOnce
        /// reads by index.
        /// </summary>
        internal void PreserveForReload() {
            if (!OwnsHandoff) return;
            GameData data;
            long creation;
            int seed;
            if (!TryGetCurrentGame(out data, out creation, out seed)) return;
            if (_mode == SessionMode.Ready && !IsBoundToCurrentGame()) return;
            byte[] accountPayload;
            // Unlike a snapshot, the account payload has no header; RestoreHandoffOnce reads it
            // back in the same book, delivery, achievements order.
            using (var memory = new MemoryStream()) using (var writer = new BinaryWriter(memory)) {
                _book.Export(writer);
                Delivery.Export(writer);
                Achievements.Export(writer);
                accountPayload = memory.ToArray();
            }
            // Only a ready snapshot can become the locked controller's preserved payload.
            if (_mode == SessionMode.Ready) _originalPayload = SerializeSnapshot(GameMain.gameTick);
            // Keep the world identity and game tick inside the same cached tuple;
            // data + balance alone must never authenticate account ownership.
            AppDomain.CurrentDomain.SetData(CacheKey, new object[] {
                data, creation, seed, accountPayload, (int)_mode, _status,
                _originalPayload, GameMain.gameTick, _pendingFreshAccount
            });
            _lastCacheTick = GameMain.gameTick;
        }

        /// <summary>
        /// Clears the pending snapshot first so it is checked only once; a world or tick mismatch
        /// locks, otherwise the snapshot becomes the live account.
        /// </summary>
        void ValidateAndApplyPendingSnapshot(GameData data, long creationTicks, int seed) {
            Snapshot snapshot = _pendingSnapshot;
            _pendingSnapshot = null;
            if (snapshot.CreationTicks != creationTicks || snapshot.GalaxySeed != seed) {
                LockForCurrentGame("交易旁档属于其它世界，已停止交易；请使用成对的游戏存档和旁档。");
                return;
            }
            // Requires an exact match: a snapshot saved at tick 36000 applies only while the game
            // reads 36000.
            if (snapshot.SavedTick != GameMain.gameTick) {
                LockForCurrentGame("游戏与交易旁档的保存时间不一致，已停止交易；请恢复匹配的存档。");
                return;
            }
            _book = snapshot.Book;
            Delivery = snapshot.Delivery;
            Achievements = snapshot.Achievements;
            _achievementTracker = new AchievementTracker(_book, Achievements);
            Bind(data, creationTicks, seed);
            _mode = SessionMode.Ready;
            _status = "交易账户与游戏快照核对通过。";
            PreserveForReload();
        }
        /// <summary>
        /// Resets _lastCacheTick to -1 so the next ready Tick caches the newly bound account.
        /// </summary>
        void Bind(GameData data, long creationTicks, int seed) {
            _boundData = data; _creationTicks = creationTicks; _galaxySeed = seed;
            _lastObservedTick = GameMain.gameTick; _lastCacheTick = -1;
        }
        /// <summary>
        /// Drops pending work and binds to the current game when there is one, so CanSave can still
        /// write back _originalPayload.
        /// </summary>
        void LockForCurrentGame(string reason) {
            _pendingSnapshot = null;
            _pendingFreshAccount = false;
            _mode = SessionMode.Locked;
            _status = reason;
            GameData data; long creation; int seed;
            if (TryGetCurrentGame(out data, out creation, out seed)) Bind(data, creation, seed);
            PreserveForReload();
        }
        /// <summary>
        /// Fails on a different GameData instance, a different world identity, or a tick below the
        /// last observed one.
        /// </summary>
        bool IsBoundToCurrentGame() {
            GameData data; long creation; int seed;
            return TryGetCurrentGame(out data, out creation, out seed) && ReferenceEquals(_boundData, data) &&
                creation == _creationTicks && seed == _galaxySeed && GameMain.gameTick >= _lastObservedTick;
        }
        /// <summary>
        /// Returns false in the menu demo or before game data exists; creation ticks of zero or
        /// less also fail.
        /// </summary>
        static bool TryGetCurrentGame(out GameData data, out long creationTicks, out int seed) {
            data = GameMain.data; creationTicks = 0; seed = 0;
            if (data == null || data.gameDesc == null || GameMain.instance == null || GameMain.instance.isMenuDemo) return false;
            creationTicks = data.gameDesc.creationTime.Ticks; seed = data.gameDesc.galaxySeed;
            return creationTicks > 0 && GameMain.gameTick >= 0;
        }

        /// <summary>
        /// The header is the marker, version 3, creation ticks, seed and the given tick, followed
        /// by the book, delivery and achievements.
        /// </summary>
        byte[] SerializeSnapshot(long gameTick) {
            using (var memory = new MemoryStream()) using (var writer = new BinaryWriter(memory)) {
                writer.Write(SnapshotMagic); writer.Write(SnapshotVersion);
                writer.Write(_creationTicks); writer.Write(_galaxySeed); writer.Write(gameTick);
                _book.Export(writer); Delivery.Export(writer);
                Achievements.Export(writer);
                return memory.ToArray();
            }
        }
        static Snapshot ParseSnapshot(byte[] payload) {
            using (var memory = new MemoryStream(payload, false)) using (var reader = new BinaryReader(memory)) {
                if (reader.ReadInt32() != SnapshotMagic) throw new InvalidDataException("交易存档标识或版本不受支持。");
                int version = reader.ReadInt32();
                if (version < 1 || version > SnapshotVersion) throw new InvalidDataException("交易存档版本不受支持。");
                var snapshot = new Snapshot {
                    CreationTicks = reader.ReadInt64(), GalaxySeed = reader.ReadInt32(), SavedTick = reader.ReadInt64()
                };
                // Creation ticks must be a valid DateTime tick count and the saved tick must not
                // be negative.
                if (snapshot.CreationTicks <= 0 || snapshot.CreationTicks > DateTime.MaxValue.Ticks || snapshot.SavedTick < 0) throw new InvalidDataException("世界标识或保存时间无效。");
                snapshot.Book = MarketBook.Import(reader);
                // Version 1 lacks delivery and versions below 3 lack achievements; missing parts
                // start empty.
                snapshot.Delivery = version >= 2 ? DeliveryState.Import(reader) : new DeliveryState();
                snapshot.Achievements = version >= 3 ? TradingAchievementState.Import(reader) : new TradingAchievementState();
                // No market may claim a time anchor later than the save's tick.
                foreach (MarginMarket market in snapshot.Book.Markets)
                    if (market.State.HasTimeAnchor && market.State.LastGameTick > snapshot.SavedTick)
                        throw new InvalidDataException("交易账户与保存快照不一致。");
                // Trailing bytes are rejected, so a payload must be consumed exactly.
                if (memory.Position != memory.Length) throw new InvalidDataException("交易账户包含多余数据。");
                return snapshot;
            }
        }
        /// <summary>
        /// Reads in 4096-byte chunks and throws before writing a chunk that would pass the cap:
        /// exactly 4,194,304 bytes passes, one more byte fails.
        /// </summary>
        static byte[] ReadRemainingBounded(BinaryReader reader) {
            using (var memory = new MemoryStream()) {
                var buffer = new byte[4096]; int n;
                while ((n = reader.Read(buffer, 0, buffer.Length)) != 0) {
                    if (memory.Length + n > MaxSnapshotBytes) throw new InvalidDataException("交易数据超出初版允许的大小；停止保存以保护原数据。");
                    memory.Write(buffer, 0, n);
                }
                return memory.ToArray();
            }
        }
        /// <summary>
        /// Restores only when the cached GameData is the same object as the current one; otherwise
        /// the handoff is ignored and the session stays uninitialized.
        /// </summary>
        void RestoreHandoffOnce(object[] handoff) {
            if (handoff == null || handoff.Length != 9) return;
            GameData data; long creation; int seed;
            if (!TryGetCurrentGame(out data, out creation, out seed) || !ReferenceEquals(handoff[0], data)) return;
            try {
                // A missing or wrongly typed entry throws during the casts, and the catch turns
                // that into a lock.
                if ((long)handoff[1] != creation || (int)handoff[2] != seed || GameMain.gameTick < (long)handoff[7]) throw new InvalidDataException("热重载快照与当前世界或时间不一致。");
                MarketBook book;
                DeliveryState restoredDelivery;
                TradingAchievementState restoredAchievements;
                using (var memory = new MemoryStream((byte[])handoff[3], false)) using (var reader = new BinaryReader(memory)) {
                    book = MarketBook.Import(reader);
                    // Delivery and achievements are optional at the end of the payload, so shorter
                    // cached payloads still restore.
                    restoredDelivery = memory.Position < memory.Length
                        ? DeliveryState.Import(reader) : new DeliveryState();
                    restoredAchievements = memory.Position < memory.Length
                        ? TradingAchievementState.Import(reader) : new TradingAchievementState();
                    if (memory.Position != memory.Length) throw new InvalidDataException("热重载账户数据无效。");
                }
                var mode = (SessionMode)(int)handoff[4];
                // Rejects integer values outside the enum's range.
                if (mode < SessionMode.Uninitialized || mode > SessionMode.Locked) throw new InvalidDataException("热重载会话状态无效。");
                _book = book; Delivery = restoredDelivery;
                Achievements = restoredAchievements;
                Bind(data, creation, seed);
                _mode = mode; _status = handoff[5] as string ?? "账户状态已恢复。"; _originalPayload = handoff[6] as byte[];
                _pendingFreshAccount = (bool)handoff[8];
            } catch (Exception e) {
                // Recovers the loaded bytes before locking, so CanSave can still write them back.
                _originalPayload = handoff[6] as byte[];
                LockForCurrentGame("热重载状态无法恢复，已锁定交易：" + e.Message);
            }
        }
    }
}
