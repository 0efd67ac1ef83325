/*
 * Keeps the session's delivery platforms in step with live station storage. A platform is
 * identified by its planet, entity id, prototype and position, and its buildings are listed by
 * DeliveryBuildings. Tick scans each factory once per delivery state and registers matching
 * buildings. It then rebuilds item-to-slot bindings, moves stock left on orphaned platforms to the
 * bound platform and rebalances each live platform's slots against its reserve. Station hooks
 * (PrepareStationSlot, StationSlotChanged, Removing, RestoreCancelledRemoval) keep bindings and
 * reserves consistent as towers are edited or removed. Transfers go through Inventory, which locks
 * the station's storage array and revalidates the binding before touching reserve or slots.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Math = System.Math;
using MELROVAN.Core;

namespace MELROVAN.Runtime;

internal sealed class DeliveryService
{
    /// <summary>
    /// Set to the most recently constructed service; Deactivate clears it only while it still
    /// points here, so an older instance cannot unset a newer one.
    /// </summary>
    internal static DeliveryService Active;
    private readonly MELROVAN.Persistence.MarketSession _session;
    /// <summary>
    /// Delivery state adopted by the last Tick; until Tick catches up with a new session state,
    /// Find refuses every lookup.
    /// </summary>
    private DeliveryState _state;
    /// <summary>
    /// Reentrancy guard held while RebuildBindings runs; the slot hooks skip their checks and
    /// assignments while it is set.
    /// </summary>
    private bool _rebuilding;
    /// <summary>
    /// Factories already scanned under the current state; clearing it forces a full rescan on the
    /// next Tick.
    /// </summary>
    private readonly HashSet<PlanetFactory> _seen=new HashSet<PlanetFactory>();
    /// <summary>
    /// Lets station hooks find a platform from its station component; filled by Register and
    /// RestoreCancelledRemoval, emptied per station by Removing.
    /// </summary>
    private readonly ConcurrentDictionary<StationComponent,DeliveryPlatform> _stations=new ConcurrentDictionary<StationComponent, DeliveryPlatform>();
    internal DeliveryService(MELROVAN.Persistence.MarketSession session){_session=session;Active=this;}
    internal void Deactivate(){if(Active==this)Active=null;_seen.Clear();_stations.Clear();}
    internal bool Ready=>_session.CanAccessDelivery&&PrototypesReady;
    /// <summary>
    /// True only when item and recipe tables are loaded and PrototypeOwnership reports ownership of
    /// every id from Planetary to Interstellar in both tables.
    /// </summary>
    internal bool PrototypesReady
    {
      get
      {
        if(LDB.items==null||LDB.recipes==null)return false;
        for(int id=DeliveryBuildings.Planetary;id<=DeliveryBuildings.Interstellar;id++)
          if(!PrototypeOwnership.Owns("item",id,LDB.items.Select(id))
            ||!PrototypeOwnership.Owns("recipe",id,LDB.recipes.Select(id)))
            return false;
        return true;
      }
    }
    internal DeliveryState State=>_session.Delivery;

    /// <summary>
    /// The factory scan runs once per factory until the caches are cleared, but binding rebuild,
    /// orphan stock transfer, platform sync, recipe unlocks and orphan cleanup run on every call.
    /// </summary>
    internal void Tick()
    {
      if(!Ready||GameMain.data==null)
      {
        // Caches are dropped only when game data is gone or the game is not running; merely losing
        // delivery access keeps them.
        if(GameMain.data==null||!GameMain.isRunning){_seen.Clear();_stations.Clear();_state=null;}
        return;
      }
      if(!PrototypesReady)return;
      // Compared by reference, so any different state object clears the caches and triggers a
      // rescan of all factories.
      if(_state!=State){_state=State;_seen.Clear();_stations.Clear();}
      foreach(PlanetFactory factory in GameMain.data.factories)
      {
        if(factory==null||!_seen.Add(factory))continue;
        // Entity ids start at 1, and pool entries whose id differs from their index are skipped.
        for(int entityId=1;entityId<factory.entityCursor;entityId++)
          if(factory.entityPool[entityId].id==entityId
            &&DeliveryBuildings.Contains(factory.entityPool[entityId].protoId))Register(factory,entityId);
      }
      RebuildBindings();RestoreDetachedStock();
      // ToArray snapshots the list because Retire changes platforms during the loop; platforms
      // whose planet has no factory are left as they are.
      foreach(DeliveryPlatform platform in State.Platforms.Where(candidate=>!candidate.Orphaned).ToArray())
      {
        PlanetFactory factory=Factory(platform);
        if(factory==null)continue;
        // A platform whose building no longer matches its recorded identity is retired, and its
        // reserve stays available to RestoreDetachedStock.
        if(!Matches(platform,factory))Retire(platform);else Sync(platform,factory);
      }
      for(int id=DeliveryBuildings.Planetary;id<=DeliveryBuildings.Interstellar;id++)
        if(GameMain.history.ItemUnlocked(DeliveryBuildings.BaseItem(id))&&!GameMain.history.RecipeUnlocked(id))
          GameMain.history.UnlockRecipe(id);
      // Orphans are removed only once they hold no reserve, so detached stock waits until its item
      // is bound again.
      State.Platforms.RemoveAll(platform=>platform.Orphaned&&!platform.HasReserve);
    }

    /// <summary>
    /// Reuses the live platform recorded for this planet and entity id, or creates one. A record
    /// that no longer matches the building is retired and replaced, so a different building at the
    /// same entity id starts a fresh platform.
    /// </summary>
    internal void Register(PlanetFactory factory,int entityId)
    {
      if(!Ready||entityId<=0||entityId>=factory.entityPool.Length)return;
      EntityData entity=factory.entityPool[entityId];
      if(!DeliveryBuildings.Contains(entity.protoId))return;
      DeliveryPlatform platform=State.Platforms.Find(candidate=>!candidate.Orphaned
        &&candidate.PlanetId==factory.planetId&&candidate.EntityId==entityId);
      if(platform!=null&&!Matches(platform,factory)){Retire(platform);platform=null;}
      if(platform==null)
      {
        platform=new DeliveryPlatform{PlanetId=factory.planetId,EntityId=entityId,ProtoId=entity.protoId,
          X=entity.pos.x,Y=entity.pos.y,Z=entity.pos.z};
        State.Platforms.Add(platform);
      }
      if(entity.stationId>0)_stations[factory.transport.stationPool[entity.stationId]]=platform;
      Sync(platform,factory);
    }

    /// <summary>
    /// Succeeds only for a mapped, non-orphaned platform while the service is ready and Tick has
    /// adopted the current state. The out platform can be non-null even when false is returned.
    /// </summary>
    internal bool Find(StationComponent station,out DeliveryPlatform platform)
    {
      platform=null;
      return station!=null&&_stations.TryGetValue(station,out platform)&&!platform.Orphaned&&Ready
        &&ReferenceEquals(_state,State);
    }

    /// <summary>
    /// Pre-check before a station slot is set: true allows the change, false vetoes it. Stations
    /// that are not platforms are always allowed and keep their maximum. For platforms, an
    /// out-of-range index is vetoed. Outside a rebuild, the item must also be assignable and the
    /// slot's old item must have no reserve left.
    /// </summary>
    internal bool PrepareStationSlot(PlanetTransport transport,int stationId,int index,int itemId,ref int maximum)
    {
      if(stationId<=0||stationId>=transport.stationPool.Length)return true;
      StationComponent station=transport.stationPool[stationId];
      if(!Find(station,out DeliveryPlatform platform))return true;
      if(index<0||index>=station.storage.Length)return false;
      // A bound slot's capacity is always raised to the native buffer, even while bindings are
      // being rebuilt.
      maximum=DeliveryBuildings.NativeBuffer;
      if(_rebuilding)return true;
      // The popup names where the item is already bound; the slot number is shown 1-based, so
      // stored slot 0 appears as 1.
      if(!State.CanAssign(platform,index,itemId))
      {
        DeliveryBinding existing=State.FindBinding(itemId);
        ItemProto item=LDB.items.Select(itemId);
        Popup("物品已绑定",(item==null?"该物品":item.name)+"已在"+Location(existing.Platform)
          +"的第 "+(existing.Slot+1)+" 个槽位设置。请先清空并移除原槽位。 ");
        return false;
      }
      int existingItem=station.storage[index].itemId;
      // Re-setting the same item passes, but switching to another item or clearing the slot is
      // refused while the reserve still holds the old item.
      if(itemId!=existingItem&&platform.Reserve.TryGetValue(existingItem,out DeliveryStock stored)
        &&stored.Count>0)
      {
        Popup("槽位仍有库存","请先取出该槽位的全部物品，再更换或移除物品。");
        return false;
      }
      return true;
    }

    internal void StationSlotChanged(StationComponent station,int index)
    {
      if(_rebuilding||!Find(station,out DeliveryPlatform platform)||index<0||index>=station.storage.Length)return;
      // Records the new binding, then lets orphaned stock flow into it before the session is
      // preserved for reload.
      State.Assign(platform,index,station.storage[index].itemId);RestoreDetachedStock();_session.PreserveForReload();
    }

    private static void Popup(string title,string message)
    {
      UIMessageBox.Show(TextLocalization.Translate(title),TextLocalization.Translate(message),
        TextLocalization.Translate("知道了"),0);
    }

    /// <summary>
    /// The label combines the planet name (or planet id when the planet is unknown), the building
    /// name and the station id. When the entity no longer matches, the entity id is shown instead
    /// of a station id.
    /// </summary>
    private static string Location(DeliveryPlatform platform)
    {
      PlanetData planet=GameMain.data.galaxy.PlanetById(platform.PlanetId);
      PlanetFactory factory=planet==null?null:planet.factory;
      int stationId=factory!=null&&Matches(platform,factory)?factory.entityPool[platform.EntityId].stationId
        :platform.EntityId;
      return (planet==null?"星球 "+platform.PlanetId:planet.displayName)
        +" · "+DeliveryBuildings.Name(platform.ProtoId)+" #"+stationId;
    }

    /// <summary>
    /// Recomputes every binding from the current tower slots. Towers are visited by planet id, then
    /// entity id, so when two towers hold the same item the earlier one keeps the binding and the
    /// later slot is disabled.
    /// </summary>
    internal void RebuildBindings()
    {
      if(_rebuilding||!Ready)return;
      _rebuilding=true;
      try
      {
        State.ResetBindings();
        foreach(DeliveryPlatform platform in State.Platforms.Where(candidate=>!candidate.Orphaned
          &&DeliveryBuildings.IsTower(candidate.ProtoId)).OrderBy(candidate=>candidate.PlanetId)
          .ThenBy(candidate=>candidate.EntityId))
        {
          PlanetFactory factory=Factory(platform);
          if(factory==null||!Matches(platform,factory))
            continue;
          StationComponent station=factory.transport.stationPool[
            factory.entityPool[platform.EntityId].stationId];
          lock(station.storage)
          {
            for(int index=0;index<station.storage.Length;index++)
            {
              int itemId=station.storage[index].itemId;
              if(itemId>0)
              {
                // A slot that cannot keep its item is cleared if empty. Otherwise its capacity is
                // set to 0 and both logistics modes to None, leaving its stock in place.
                if(State.CanAssign(platform,index,itemId))State.Assign(platform,index,itemId);
                else if(station.storage[index].count==0)
                  factory.transport.SetStationStorage(station.id,index,0,
                    DeliveryBuildings.NativeBuffer,ELogisticStorage.None,ELogisticStorage.None,GameMain.mainPlayer);
                else{station.storage[index].max=0;
                  station.storage[index].localLogic=station.storage[index].remoteLogic=ELogisticStorage.None;}
              }
            }
          }
        }
      }
      finally{_rebuilding=false;}
    }

    /// <summary>
    /// Each positive reserve entry of an orphaned platform moves, under the target station's lock,
    /// into the platform now bound to that item, and the orphan's entry is zeroed. Items with no
    /// bound, matching platform stay where they are.
    /// </summary>
    private void RestoreDetachedStock()
    {
      foreach(DeliveryPlatform platform in State.Platforms.Where(candidate=>candidate.Orphaned))
        foreach(KeyValuePair<int,DeliveryStock> entry in platform.Reserve.Where(pair=>pair.Value.Count>0))
        {
          DeliveryBinding binding=State.FindBinding(entry.Key);
          if(binding==null)continue;
          PlanetFactory factory=Factory(binding.Platform);
          if(factory!=null&&Matches(binding.Platform,factory))
            lock(SyncRoot(binding.Platform,factory))
              {binding.Platform.Stock(entry.Key).Add(entry.Value.Count,entry.Value.Inc);entry.Value.Count=entry.Value.Inc=0;}
        }
    }

    internal bool SlotBound(DeliveryPlatform platform,int slot,int itemId)
    {
      // Warpers pass as bound in every slot.
      if(itemId==DeliveryBuildings.Warper)return true;
      DeliveryBinding binding=State.FindBinding(itemId);
      // Otherwise true only when this item's binding points at this exact platform object and
      // slot.
      return binding!=null&&ReferenceEquals(binding.Platform,platform)&&binding.Slot==slot;
    }

    /// <summary>
    /// Detaches the platform of an entity being removed. Under the station lock, every slot's count
    /// and inc move into the platform's reserve and the slots are zeroed; then the station is
    /// unmapped and the platform retired. Returns null when no live matching platform exists;
    /// otherwise the returned platform lets RestoreCancelledRemoval undo this.
    /// </summary>
    internal DeliveryPlatform Removing(PlanetFactory factory,int entityId)
    {
      if(!Ready)return null;
      DeliveryPlatform platform=State.Platforms.Find(candidate=>!candidate.Orphaned
        &&candidate.PlanetId==factory.planetId&&candidate.EntityId==entityId);
      if(platform==null||!Matches(platform,factory))return null;
      lock(SyncRoot(platform,factory))
      {
        EntityData entity=factory.entityPool[entityId];
        if(entity.stationId>0)
        {
          StationComponent station=factory.transport.stationPool[entity.stationId];
          lock(station.storage)
            for(int i=0;i<station.storage.Length;i++){
              StationStore slot=station.storage[i];
              if(slot.itemId>0&&slot.count>0)
                platform.Stock(slot.itemId).Add(slot.count,slot.inc);
              station.storage[i].count=station.storage[i].inc=0;
            }
          _stations.TryRemove(station,out _);
        }
        Retire(platform);
      }
      return platform;
    }

    internal void RestoreCancelledRemoval(PlanetFactory factory,DeliveryPlatform platform)
    {
      // Undoes Removing only while the platform is still an orphan in the state list and its
      // entity still matches. Rebinding followed by Sync pulls the reserve back into slots up to
      // BufferTarget.
      if(!Ready||platform==null||!platform.Orphaned||!State.Platforms.Contains(platform)||!Matches(platform,factory))return;
      platform.Orphaned=false;
      _stations[factory.transport.stationPool[factory.entityPool[platform.EntityId].stationId]]=platform;
      RebuildBindings();
      Sync(platform,factory);
    }

    /// <summary>
    /// Releases the platform's bindings and marks it orphaned; its reserve is kept for later
    /// transfer or restore.
    /// </summary>
    private void Retire(DeliveryPlatform platform){State.Release(platform);platform.Orphaned=true;}

    /// <summary>
    /// Returns the bound platform only if it still matches its building and the bound slot exists
    /// and still holds the item; otherwise returns null.
    /// </summary>
    internal DeliveryPlatform BoundPlatform(int itemId)
    {
      if(!Ready)return null;
      DeliveryBinding binding=State.FindBinding(itemId);
      DeliveryPlatform platform=binding?.Platform;
      PlanetFactory factory=platform==null?null:Factory(platform);
      if(factory==null||!Matches(platform,factory))return null;
      StationComponent station=factory.transport.stationPool[factory.entityPool[platform.EntityId].stationId];
      return binding.Slot<station.storage.Length&&station.storage[binding.Slot].itemId==itemId?platform:null;
    }

    internal string BindingName(int itemId)
    {
      DeliveryPlatform platform=BoundPlatform(itemId);
      return platform==null?"未设置该物品的交付槽位":Location(platform);
    }

    /// <summary>
    /// Throws when there is no valid binding; Available turns that into an empty stock.
    /// </summary>
    internal IDeliveryInventory BoundInventory(int itemId)
    {
      DeliveryPlatform platform=BoundPlatform(itemId)
        ?? throw new InvalidOperationException("请先在交付物流塔中选择该物品。");
      return new Inventory(this,platform,Factory(platform),itemId);
    }

    internal DeliveryStock Available(int itemId)
    {
      try{return BoundInventory(itemId).Read(itemId);}catch(InvalidOperationException){return new DeliveryStock();}
    }

    /// <summary>
    /// The whole deposit or withdrawal runs under the station lock, and taking that lock
    /// revalidates the binding first. The cast relies on BoundInventory returning this class's
    /// Inventory. The message reports the moved amount in the market's unit.
    /// </summary>
    internal string Transfer(MarginMarket market,int quantity,bool deposit)
    {
      Inventory inventory=(Inventory)BoundInventory(market.State.ItemId);
      lock(inventory.SyncRoot)
      {
        int moved=deposit?DeliveryTransfers.Deposit(market,inventory,quantity):
          DeliveryTransfers.Withdraw(market,inventory,quantity);
        return "已"+(deposit?"存入 ":"提取 ")+moved+" "+market.Unit+"。";
      }
    }

    private static PlanetFactory Factory(DeliveryPlatform platform)
    {
      return GameMain.data==null||GameMain.data.galaxy==null?null:
        GameMain.data.galaxy.PlanetById(platform.PlanetId)?.factory;
    }

    /// <summary>
    /// Identity check for a recorded platform. It requires the same entity id and prototype, a
    /// position within 0.001 on each axis, and a station that points back to the entity. The
    /// station's planet id must equal the platform's, but Planetary platforms also accept a station
    /// planet id of 0.
    /// </summary>
    private static bool Matches(DeliveryPlatform platform,PlanetFactory factory)
    {
      if(platform==null||platform.EntityId<=0||platform.EntityId>=factory.entityPool.Length)return false;
      EntityData entity=factory.entityPool[platform.EntityId];
      if(entity.id!=platform.EntityId||entity.protoId!=platform.ProtoId
        ||Math.Abs(entity.pos.x-platform.X)>=.001f||Math.Abs(entity.pos.y-platform.Y)>=.001f
        ||Math.Abs(entity.pos.z-platform.Z)>=.001f)return false;
      StationComponent[] stations=factory.transport.stationPool;
      return entity.stationId>0&&entity.stationId<stations.Length&&stations[entity.stationId]!=null
        &&stations[entity.stationId].id==entity.stationId&&stations[entity.stationId].entityId==entity.id
        &&(platform.ProtoId!=DeliveryBuildings.Planetary
          ?stations[entity.stationId].planetId==platform.PlanetId
          :(stations[entity.stationId].planetId==0||stations[entity.stationId].planetId==platform.PlanetId));
    }

    /// <summary>
    /// The station's storage array is the lock shared by Sync, Removing, RestoreDetachedStock,
    /// Transfer and Inventory. Callers must have checked Matches first.
    /// </summary>
    private static object SyncRoot(DeliveryPlatform platform,PlanetFactory factory)
    {
      EntityData entity=factory.entityPool[platform.EntityId];
      return factory.transport.stationPool[entity.stationId].storage;
    }

    private void Sync(DeliveryPlatform platform,PlanetFactory factory)
    {
      EntityData entity=factory.entityPool[platform.EntityId];
      if(entity.stationId<=0)return;
      // Both locks take the same storage object, which Monitor allows a thread to re-enter.
      lock(SyncRoot(platform,factory))
      {
        StationComponent station=factory.transport.stationPool[entity.stationId];
        lock(station.storage)
        {
          for(int i=0;i<station.storage.Length;i++)
          {
            int itemId=station.storage[i].itemId;
            // Empty slots and slots bound to this platform get the native buffer as capacity; any
            // other slot gets capacity 0.
            bool local=itemId<=0||SlotBound(platform,i,itemId);
            station.storage[i].max=local?DeliveryBuildings.NativeBuffer:0;
            if(itemId>0&&local)
              Balance(platform.Stock(itemId),ref station.storage[i].count,ref station.storage[i].inc);
          }
        }
      }
    }


    /// <summary>
    /// Moves a bound slot toward BufferTarget using the reserve. Excess leaves with a proportional
    /// share of inc: for target 100, count 150 and inc 300, 50 items and 300*50/150 = 100 inc go to
    /// the reserve, leaving 100 and 200. The long cast keeps inc*moved from overflowing int. A
    /// shortfall pulls at most target minus count, plus the inc the reserve reports.
    /// </summary>
    private static void Balance(DeliveryStock reserve,ref int count,ref int inc)
    {
      if(count>DeliveryBuildings.BufferTarget)
      {
        int moved=count-DeliveryBuildings.BufferTarget;
        int movedInc=(int)((long)inc*moved/count);
        reserve.Add(moved,movedInc);
        count-=moved;inc-=movedInc;
      }
      else if(count<DeliveryBuildings.BufferTarget&&reserve.Count>0)
      {
        int added;
        count+=reserve.Remove(DeliveryBuildings.BufferTarget-count,out added);
        inc+=added;
      }
    }

    /// <summary>
    /// Item view over one platform's reserve plus its station slots. Each operation takes the lock,
    /// revalidates and throws once the binding has changed.
    /// </summary>
    private sealed class Inventory:IDeliveryInventory
    {
      private readonly DeliveryService _owner;
      private readonly DeliveryPlatform _platform;
      private readonly PlanetFactory _factory;
      private readonly int _itemId;
      internal Inventory(DeliveryService owner,DeliveryPlatform platform,PlanetFactory factory,int itemId)
      {_owner=owner;_platform=platform;_factory=factory;_itemId=itemId;}
      /// <summary>
      /// Validation runs before the lock is returned and again inside each method once the lock is
      /// held.
      /// </summary>
      internal object SyncRoot{get{Validate();return DeliveryService.SyncRoot(_platform,_factory);}}
      private void Validate()
      {
        if(!_owner.Ready||_platform.Orphaned||!ReferenceEquals(_owner.BoundPlatform(_itemId),_platform)
          ||!DeliveryService.Matches(_platform,_factory))
          throw new InvalidOperationException("交付平台绑定已变化。");
      }
      /// <summary>
      /// Sums the reserve and every slot holding the item.
      /// </summary>
      public DeliveryStock Read(int itemId)
      {
        lock(SyncRoot)
        {
          Validate();
          DeliveryStock total=new DeliveryStock();
          if(_platform.Reserve.TryGetValue(itemId,out DeliveryStock reserve))
            total.Add(reserve.Count,reserve.Inc);
          EntityData entity=_factory.entityPool[_platform.EntityId];
          foreach(StationStore slot in _factory.transport.stationPool[entity.stationId].storage)
            if(slot.itemId==itemId)total.Add(slot.count,slot.inc);
          return total;
        }
      }
      /// <summary>
      /// Drains the reserve first, then slots in order, taking each slot's inc in proportion:
      /// taking 30 from a slot holding 60 items and 90 inc removes 45 inc. Sync then refills slots
      /// from the remaining reserve. The returned amount can be less than requested.
      /// </summary>
      public int Remove(int itemId,int count,out int inc)
      {
        lock(SyncRoot)
        {
          Validate();
          inc=0;int removed=0;
          if(_platform.Reserve.TryGetValue(itemId,out DeliveryStock reserve))
            removed=reserve.Remove(count,out inc);
          int remaining=count-removed;
          EntityData entity=_factory.entityPool[_platform.EntityId];
          if(remaining>0)
          {
            StationComponent station=_factory.transport.stationPool[entity.stationId];
            for(int i=0;i<station.storage.Length&&remaining>0;i++)
            {
              if(station.storage[i].itemId!=itemId||station.storage[i].count<=0)continue;
              int take=Math.Min(remaining,station.storage[i].count);
              int sprayed=(int)((long)station.storage[i].inc*take/station.storage[i].count);
              station.storage[i].count-=take;station.storage[i].inc-=sprayed;
              removed+=take;remaining-=take;inc+=sprayed;
            }
          }
          _owner.Sync(_platform,_factory);
          return removed;
        }
      }
      /// <summary>
      /// Returns 0 for any other item, or when no slot holds the item; otherwise it accepts the
      /// full count.
      /// </summary>
      public int Add(int itemId,int count,int inc)
      {
        lock(SyncRoot)
        {
          Validate();
          EntityData entity=_factory.entityPool[_platform.EntityId];
          StationComponent station=_factory.transport.stationPool[entity.stationId];
          if(itemId!=_itemId||!station.storage.Any(slot=>slot.itemId==itemId))return 0;
          // Deposits go to the reserve, and Sync then refills the slot up to BufferTarget.
          _platform.Stock(itemId).Add(count,inc);
          _owner.Sync(_platform,_factory);
          return count;
        }
      }
    }
}
